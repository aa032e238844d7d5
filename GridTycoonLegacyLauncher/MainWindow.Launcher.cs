/*
 * Carries out the long-running launcher actions: installing or updating the game package,
 * launching the game with a fresh grant, updating the launcher itself, logging out and sending the
 * deferred hardware report. It also holds the shared UI helpers that every other part uses to
 * switch busy state, button stages, status and progress. The usage-tracking state lives here too:
 * session ids, stopwatches and the game process, all guarded by _usageStateSync. A game usage
 * session starts when the process starts. It ends through whichever comes first: the Exited event,
 * a GameProcessRunning poll, logout or window close. The launcher session runs from login to
 * logout, with a five-minute heartbeat in between.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        /// <summary>
        /// Expects a resolved game that has a package URL. EnsureCurrentSession follows every
        /// await, so an account change stops the update before any further file work.
        /// </summary>
        private async Task UpdateGameAsync(
            GameCatalogEntry game,
            UserSession expectedSession,
            int expectedGeneration)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.PackageUrl))
                throw new InvalidOperationException("服务器未提供游戏更新地址");
            EnsureCurrentSession(expectedSession, expectedGeneration);
            SetGameActionStage(
                "正在验证下载授权…",
                "正在联网确认当前账号的游戏下载权限…");
            // The grant request runs before the download, so a failure there stops the update
            // before anything is fetched; the returned grant itself is not used here.
            await _api.RequestGameLaunchGrantAsync(
                expectedSession,
                CurrentLauncherVersion,
                game.Version,
                _lifetime.Token);
            EnsureCurrentSession(expectedSession, expectedGeneration);
            SetBusy(true, "正在下载游戏更新…");
            GameActionButton.Content = "正在下载游戏…";
            ShowProgress(true);
            // The version becomes part of the archive file name, so characters that are not
            // allowed in file names are replaced first. Downloading the same version again reuses
            // the same path.
            string safeVersion = SafeFilePart(game.Version);
            string archive = Path.Combine(
                Paths.DownloadsRoot,
                "PowerGridTycoon-" + safeVersion + ".zip");
            // Progress<T> captures the UI synchronization context when it is created and posts
            // reports there. The lambda can therefore update the progress bar even while
            // extraction runs inside Task.Run.
            IProgress<PackageProgress> progress = new Progress<PackageProgress>(p =>
            {
                ProgressBar.Value = p.Percent;
                SetStatus(p.Stage + " " + p.Percent + "%  " + p.Detail);
            });

            // The expected size and SHA-256 from the release are handed to the download so the
            // archive can be checked against them.
            await PackageService.DownloadAsync(
                _api.Http,
                game.PackageUrl,
                archive,
                game.PackageSize,
                game.PackageSha256,
                progress,
                _lifetime.Token);
            EnsureCurrentSession(expectedSession, expectedGeneration);
            // The downloaded archive must have the required top-level layout, or the update stops
            // before extraction.
            if (!PackageService.HasRequiredGameArchiveLayout(archive))
                throw new InvalidDataException("游戏更新包必须使用 PowerGridTycoon 顶层目录，并包含主程序和版本标记");

            string archiveVersionMarker =
                "PowerGridTycoon/versions/PowerGridTycoon_versions.dll";
            string archiveVersion = PackageService.ReadArchiveText(
                archive, archiveVersionMarker, 64);
            // The marker read from inside the archive must equal the release version exactly,
            // using an ordinal comparison: "1.1.28" against "1.1.28" passes, while "v1.1.28"
            // against "1.1.28" fails.
            if (!string.Equals(archiveVersion, game.Version, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "游戏更新包版本标记为 " + archiveVersion + "，与发布版本 " +
                    game.Version + " 不一致");
            string destination = Paths.GameContainer;
            string protectedMods = "PowerGridTycoon/PowerGridTycoonData/Mods";

            // Extraction overlays the archive onto the game container on a worker thread. The Mods
            // path is passed as protected, so installed mods survive the update.
            await Task.Run(() => PackageService.ExtractOverlay(
                archive,
                destination,
                new[] { protectedMods },
                progress));
            EnsureCurrentSession(expectedSession, expectedGeneration);
            // After extraction, the executable must exist and the installed marker must equal the
            // release version, which confirms that the overlay replaced the old files.
            if (!File.Exists(Paths.GameExe))
                throw new InvalidDataException("游戏安装完成后未找到主程序");
            if (!string.Equals(
                    VersionUtil.ReadLocalGameVersion(),
                    game.Version,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("游戏安装后的版本标记与发布版本不一致");
            }
            // Busy and progress are cleared here only on success; on failure, the handlers in
            // GameAction_Click reset them through RestoreGameAction.
            ShowProgress(false);
            SetBusy(false, "游戏已更新到 " + game.Version);
            UpdateGameText();
        }

        /// <summary>
        /// Validates the session again and requests a new launch grant immediately before starting
        /// the process, then claims pending vouchers. Any failure throws to GameAction_Click, which
        /// restores the button.
        /// </summary>
        private async Task LaunchGameAsync(
            GameCatalogEntry game,
            UserSession expectedSession,
            int expectedGeneration)
        {
            if (!game.Enabled)
                throw new InvalidOperationException("游戏当前处于维护状态");
            // The game needs a positive user id and a non-blank session token; any other session
            // is rejected before a network call is made.
            if (expectedSession == null ||
                expectedSession.UserId <= 0 ||
                string.IsNullOrWhiteSpace(expectedSession.SessionToken))
            {
                throw new InvalidOperationException(
                    "游戏要求有效的联网登录会话，请退出后重新登录");
            }
            EnsureCurrentSession(expectedSession, expectedGeneration);
            SetGameActionStage("正在验证登录…", "正在验证登录状态…");
            if (!await _api.ValidateSessionAsync(
                    expectedSession,
                    false,
                    CurrentLauncherVersion,
                    _lifetime.Token))
            {
                throw new InvalidOperationException("登录会话已失效，请退出后重新登录");
            }
            EnsureCurrentSession(expectedSession, expectedGeneration);
            SetGameActionStage("正在验证游戏授权…", "正在验证游戏启动授权…");
            // The grant is requested for the locally installed version. The release version is
            // used only when no local marker can be read.
            string launchVersion = VersionUtil.ReadLocalGameVersion();
            if (string.IsNullOrWhiteSpace(launchVersion))
                launchVersion = game.Version;
            GameLaunchGrant launchGrant = await _api.RequestGameLaunchGrantAsync(
                expectedSession,
                CurrentLauncherVersion,
                launchVersion,
                _lifetime.Token);
            EnsureCurrentSession(expectedSession, expectedGeneration);
            SetGameActionStage("正在同步账号数据…", "正在同步游戏账号数据…");
            // The voucher sync is required. A failure is rethrown as InvalidOperationException
            // carrying the friendly reason, which blocks the launch.
            try
            {
                await _api.ClaimPendingGridVouchersAsync(expectedSession, _lifetime.Token);
                EnsureCurrentSession(expectedSession, expectedGeneration);
            }
            catch (Exception syncError)
            {
                throw new InvalidOperationException(
                    "游戏账号数据同步失败：" + Friendly(syncError), syncError);
            }
            SetGameActionStage("正在启动游戏…", "正在启动电网大亨…");
            Directory.CreateDirectory(Paths.ModsRoot);
            // The grant is checked against its server-estimated clock after the sync step. If it
            // expired in the meantime, this raises an authorization error with the grant_expired
            // reason and status 0.
            if (!launchGrant.CanLaunch(launchGrant.EstimatedServerUtcNow()))
            {
                throw new GameLaunchAuthorizationException(
                    "本次游戏启动授权已过期，请重新点击启动游戏",
                    0,
                    launchGrant.PurchaseUrl,
                    "grant_expired",
                    null);
            }
            NodeEditorLaunchData nodeEditorLaunch = null;
            // Node editor data is attached only for an authorized account, with a running bridge
            // and a renewed game ticket. A bridge failure is shown in the node editor status but
            // does not stop the launch.
            if (_nodeEditorAccess != null &&
                _nodeEditorAccess.IsAuthorized(DateTimeOffset.UtcNow))
            {
                string nodeEditorError;
                if (EnsureNodeEditorServer(out nodeEditorError) &&
                    _nodeEditorServer.RenewGameTicket())
                {
                    nodeEditorLaunch = new NodeEditorLaunchData
                    {
                        Enabled = true,
                        BridgeUrl = _nodeEditorServer.BridgeUrl,
                        BridgeTicket = _nodeEditorServer.GameTicket,
                        AccessGrant = _nodeEditorAccess.Grant,
                        AccessExpiresAt = _nodeEditorAccess.SessionExpiresAtUtc.Value
                            .ToString("O"),
                        AccessModes = new System.Collections.Generic.List<string>(
                            _nodeEditorAccess.Modes)
                    };
                }
                else
                {
                    NodeEditorStatusText.Text = string.IsNullOrWhiteSpace(nodeEditorError)
                        ? "节点编辑器本地桥接启动失败"
                        : nodeEditorError;
                }
            }
            // Session, game, grant and the optional node editor data are encoded into one value.
            // The game receives that value through an environment variable, with empty arguments;
            // EnvironmentVariables only takes effect when UseShellExecute is false.
            string launchData = GameLaunchProtocol.Encode(
                expectedSession, game, "IxmeRen.exe", launchGrant,
                nodeEditorLaunch);
            var startInfo = new ProcessStartInfo
            {
                FileName = Paths.GameExe,
                WorkingDirectory = Paths.GameRoot,
                UseShellExecute = false,
                Arguments = string.Empty
            };
            startInfo.EnvironmentVariables["GARROLIA_APP_DATA"] =
                launchData;
            // The check runs right before Start, so a second instance is refused even if the
            // button was still enabled.
            if (GameProcessRunning())
                throw new InvalidOperationException("电网大亨已在运行");
            var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException("无法启动电网大亨进程");
            }
            // The usage session is recorded before the Exited handler is attached, so the handler
            // always finds a session to close.
            StartGameUsageSession(process);
            process.Exited += GameProcess_Exited;
            process.EnableRaisingEvents = true;
            // 进程可能在注册事件前已返回；立即补报并清理，避免 Exited 或保留会话丢失。
            try
            {
                if (process.HasExited)
                    FinishGameUsageSession(process, true);
            }
            catch { }
            RestoreGameAction("电网大亨已启动");
        }

        private async void CheckLauncherUpdate_Click(object sender, RoutedEventArgs e)
        {
            await CheckLauncherUpdateAsync(true);
        }

        /// <summary>
        /// Interactive checks come from the button and report every outcome. The silent check at
        /// startup shows a prompt only when a newer version exists, and it sets or clears busy only
        /// if the user accepts.
        /// </summary>
        private async Task CheckLauncherUpdateAsync(bool interactive)
        {
            // Only interactive checks are refused while busy; the silent startup check runs
            // regardless.
            if (_busy & interactive) return;
            bool applying = false;
            try
            {
                if (interactive) SetBusy(true, "正在检查启动器更新…");
                LauncherManifest m =
                    await _api.GetLauncherManifestAsync(_lifetime.Token);
                if (!m.Enabled)
                {
                    if (interactive)
                        MessageBox.Show("当前没有可用的 Win7 简洁版更新。",
                            "启动器更新", MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    return;
                }
                // An equal or newer local version means no update. A declined mandatory update
                // only leaves a status warning.
                if (VersionUtil.Compare(CurrentLauncherVersion, m.Version) >= 0)
                {
                    if (interactive)
                        MessageBox.Show("当前已是最新版本 " + CurrentLauncherVersion,
                            "Win7 简洁启动器更新", MessageBoxButton.OK,
                            MessageBoxImage.Information);
                }
                else if (MessageBox.Show(
                    "发现 Win7 简洁启动器 " + m.Version + "\n\n" + m.Notes + "\n\n是否立即更新？",
                    "Win7 简洁启动器更新", MessageBoxButton.YesNo, MessageBoxImage.Information) ==
                    MessageBoxResult.Yes)
                {
                    // Setting applying makes errors show, and busy get cleared, even during a
                    // silent check, because ApplyLauncherUpdateAsync sets busy itself.
                    applying = true;
                    await ApplyLauncherUpdateAsync(m);
                }
                else if (m.Mandatory)
                {
                    SetStatus("此版本为必须更新版本，请更新后再启动游戏");
                }
            }
            catch (Exception ex)
            {
                ShowProgress(false);
                if (interactive || applying)
                    MessageBox.Show("暂时无法检查更新：" + Friendly(ex), "Win7 简洁启动器更新",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (interactive || applying) SetBusy(false, "就绪");
            }
        }

        /// <summary>
        /// On success the updater process is started and the application shuts down, so this method
        /// never returns to a usable launcher.
        /// </summary>
        private async Task ApplyLauncherUpdateAsync(LauncherManifest manifest)
        {
            SetBusy(true, "正在下载启动器更新…");
            ShowProgress(true);
            IProgress<PackageProgress> progress = new Progress<PackageProgress>(p =>
            {
                ProgressBar.Value = p.Percent;
                SetStatus(p.Stage + " " + p.Percent + "%  " + p.Detail);
            });
            // Each update gets its own folder, named from the sanitised version plus a GUID. The
            // archive sits next to that folder, and the extracted files go into its staging
            // subfolder.
            string updateRoot = Path.Combine(Paths.UpdatesRoot,
                SafeFilePart(manifest.Version) + "-" + Guid.NewGuid().ToString("N"));
            string archive = updateRoot + ".zip";
            string staging = Path.Combine(updateRoot, "staging");
            await PackageService.DownloadAsync(_api.Http, manifest.PackageUrl,
                archive, manifest.Size, manifest.Sha256, progress, _lifetime.Token);
            await Task.Run(() => PackageService.ExtractOverlay(archive, staging,
                null, progress));

            // The package is found by searching staging for IxmeRen.exe at any depth. That file's
            // folder becomes the source and must also contain IxmeRenUpdater.exe.
            string source = Directory.GetFiles(staging, "IxmeRen.exe",
                SearchOption.AllDirectories).FirstOrDefault();
            if (source == null) throw new InvalidDataException("启动器更新包格式无效");
            source = Path.GetDirectoryName(source);
            string updater = Path.Combine(source, "IxmeRenUpdater.exe");
            if (!File.Exists(updater))
                throw new InvalidDataException("启动器更新包缺少独立更新程序");
            string target = Path.Combine(Paths.AppRoot, "IxmeRen.exe");
            // 为每次更新创建独立的临时更新器，避免复用固定文件名时撞上
            // 上一次更新仍在等待父进程退出、仍持有旧文件句柄。
            string updaterFile = Path.Combine(
                Path.GetTempPath(),
                "IxmeRenUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(updater, updaterFile, true);
            // The updater receives the current process id to wait on, the source and target
            // folders, the executable to restart and the folder to clean up. Every path goes
            // through Quote.
            var psi = new ProcessStartInfo
            {
                FileName = updaterFile,
                Arguments = "--wait-pid " + Process.GetCurrentProcess().Id +
                            " --source " + Quote(source) +
                            " --target " + Quote(Paths.AppRoot) +
                            " --restart " + Quote(target) +
                            " --cleanup " + Quote(updateRoot),
                UseShellExecute = true,
                WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(psi);
            // Shutdown lets this process exit, which is what the updater waits for through
            // --wait-pid before working on AppRoot.
            Application.Current.Shutdown();
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            UserSession oldSession = _session;
            // Work for the old account is cancelled and its usage sessions are closed before
            // SetActiveSession(null). The usage reporter reads the current session through a
            // delegate, so after that call it would see no session.
            CancelDeferredHardwareReport();
            FinishGameUsageSession(null, false);
            FinishLauncherUsageSession();
            _usageReporter.TryDispatch();
            SetActiveSession(null);
            // The server logout uses the captured old session and ignores failures, so the local
            // logout always completes.
            try { await _api.LogoutAsync(oldSession, _lifetime.Token); }
            catch { }
            // Saved settings, including any remembered password and session, are cleared and
            // replaced with defaults, and the ranking cache is dropped.
            SettingsStore.Clear();
            _saved = new SavedSettings();
            _rankings.Clear();
            RankingList.ItemsSource = null;
            DashboardPanel.Visibility = Visibility.Collapsed;
            LogoutButton.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
            PasswordBox.Password = string.Empty;
            SetStatus("已退出登录");
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAllAsync();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box starts the same login as the button and is marked as
            // handled.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Login_Click(sender, new RoutedEventArgs());
            }
        }

        private void OpenGameFolder_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(Paths.GameContainer);
            Process.Start(new ProcessStartInfo
            {
                FileName = Paths.GameContainer,
                UseShellExecute = true
            });
        }

        private void OpenOfficialWebsite_Click(object sender, RoutedEventArgs e)
        {
            try { OpenWebsite("https://launcher.example/simsubstation/"); }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开官网：" + Friendly(ex), "打开官网",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenFeedback_Click(object sender, RoutedEventArgs e)
        {
            try { OpenWebsite("https://launcher.example/simsubstation-feedback/"); }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开玩家反馈页面：" + Friendly(ex), "玩家反馈",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DownloadFullLauncher_Click(object sender, RoutedEventArgs e)
        {
            if (_fullLauncherRelease == null ||
                string.IsNullOrWhiteSpace(_fullLauncherRelease.PreferredDownloadUrl))
            {
                MessageBox.Show("官网暂未提供可下载的 Win10/11 完整版启动器。", "完整版启动器",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try { OpenWebsite(_fullLauncherRelease.PreferredDownloadUrl); }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开完整版下载地址：" + Friendly(ex), "完整版启动器",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only absolute https URLs are opened, through the shell's default handler. Anything else
        /// throws InvalidOperationException, which callers turn into a message box.
        /// </summary>
        private static void OpenWebsite(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("网站地址无效");
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }

        private void SaveCurrentSession()
        {
            // The session is written only when the user chose to remember the login; otherwise
            // nothing is saved.
            if (_saved == null || !_saved.RememberLogin) return;
            _saved.Session = _session;
            SettingsStore.Save(_saved);
        }

        /// <summary>
        /// Any earlier report is cancelled first. A new token source, linked to _lifetime, is
        /// stored under the lock, so closing the window or a later call cancels it. A session
        /// already marked complete needs no report. The worker runs without being awaited.
        /// </summary>
        private void QueueDeferredHardwareReport(UserSession expectedSession)
        {
            CancelDeferredHardwareReport();
            if (expectedSession == null || expectedSession.HardwareReportComplete) return;
            CancellationTokenSource sessionLifetime =
                CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            lock (_hardwareReportSync)
            {
                _hardwareReportSession = sessionLifetime;
            }
            ReportHardwareWhenReadyAsync(expectedSession, sessionLifetime);
        }

        /// <summary>
        /// Waits for hardware collection, then validates the session with the report flag set, up
        /// to six times, until the session is marked as reported. The waits between attempts double
        /// from 5 s to a 60 s cap: 5, 10, 20, 40, 60. That puts the sixth attempt about 135 s of
        /// waiting after the first.
        /// </summary>
        private async void ReportHardwareWhenReadyAsync(
            UserSession expectedSession,
            CancellationTokenSource sessionLifetime)
        {
            CancellationToken cancellationToken = sessionLifetime.Token;
            try
            {
                await HardwareProfileCollector.WaitForCollectionAsync(cancellationToken);
                int retryDelaySeconds = 5;
                for (int attempt = 1; attempt <= 6; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Stops as soon as the active session changes, or as soon as another
                    // validation has already completed the report.
                    if (!ReferenceEquals(_session, expectedSession) ||
                        expectedSession.HardwareReportComplete)
                    {
                        return;
                    }
                    try
                    {
                        using (CancellationTokenSource requestTimeout =
                            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            // Each attempt gets its own 30-second timeout on top of the shared
                            // token.
                            requestTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                            if (await _api.ValidateSessionAsync(expectedSession, true,
                                    CurrentLauncherVersion, requestTimeout.Token) &&
                                expectedSession.HardwareReportComplete)
                            {
                                return;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // A timeout of a single attempt is swallowed and the attempt is retried;
                        // only cancellation of the whole report propagates.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    catch { }
                    if (attempt == 6) return;
                    await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken);
                    retryDelaySeconds = Math.Min(60, retryDelaySeconds * 2);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
            finally
            {
                // The field is cleared only if it still points to this run's source, so a report
                // queued later is not lost. The source is disposed here in every case.
                lock (_hardwareReportSync)
                {
                    if (ReferenceEquals(_hardwareReportSession, sessionLifetime))
                        _hardwareReportSession = null;
                }
                sessionLifetime.Dispose();
            }
        }

        /// <summary>
        /// Swaps the field out under the lock and cancels outside it. The worker may already have
        /// disposed the source in its finally, so ObjectDisposedException is ignored.
        /// </summary>
        private void CancelDeferredHardwareReport()
        {
            CancellationTokenSource pending;
            lock (_hardwareReportSync)
            {
                pending = _hardwareReportSession;
                _hardwareReportSession = null;
            }
            if (pending != null)
            {
                try { pending.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The one place that enables or disables the shared buttons from _busy. The game button
        /// also needs a session, a game that is unknown or enabled, and no running game process.
        /// The full launcher button is only touched when release info exists.
        /// </summary>
        private void SetBusy(bool value, string status)
        {
            _busy = value;
            LoginButton.IsEnabled = !value;
            LogoutButton.IsEnabled = !value;
            CheckLauncherUpdateButton.IsEnabled = !value;
            BalanceRankingButton.IsEnabled = !value;
            RevenueRankingButton.IsEnabled = !value;
            HoursRankingButton.IsEnabled = !value;
            DebtRankingButton.IsEnabled = !value;
            GameActionButton.IsEnabled = !value && _session != null &&
                (_game == null || _game.Enabled) && !GameProcessRunning();
            if (_fullLauncherRelease != null)
            {
                FullLauncherButton.IsEnabled = !value &&
                    !string.IsNullOrWhiteSpace(_fullLauncherRelease.PreferredDownloadUrl);
            }
            SetStatus(status);
        }

        /// <summary>
        /// When no button text is given, the label falls back to "登录中…" or "安全登录". The login status
        /// line shows only while busy and only with a non-blank status.
        /// </summary>
        private void SetLoginOperation(bool busy, string buttonText, string status)
        {
            LoginButton.Content = string.IsNullOrWhiteSpace(buttonText)
                ? (busy ? "登录中…" : "安全登录")
                : buttonText;
            LoginStatusText.Text = busy ? status ?? string.Empty : string.Empty;
            LoginStatusText.Visibility = busy && !string.IsNullOrWhiteSpace(status)
                ? Visibility.Visible : Visibility.Collapsed;
            SetBusy(busy, status);
        }

        private void SetGameActionStage(string buttonText, string status)
        {
            GameActionButton.Content = buttonText;
            SetBusy(true, status);
            GameActionButton.IsEnabled = false;
        }

        /// <summary>
        /// Clears busy, then lets UpdateGameText choose the button when a game is resolved, or
        /// offers a re-check when none is. SetStatus runs again at the end because UpdateGameText
        /// may have replaced the status with the maintenance notice.
        /// </summary>
        private void RestoreGameAction(string status)
        {
            SetBusy(false, status);
            if (_game != null)
            {
                UpdateGameText();
            }
            else
            {
                GameActionButton.Content = "重新检查游戏";
                GameActionButton.IsEnabled = _session != null;
            }
            SetStatus(status);
        }

        private void SetStatus(string value)
        {
            StatusText.Text = value ?? string.Empty;
        }

        private void ShowProgress(bool show)
        {
            ProgressBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the bar also resets it to 0, so the next download starts from empty.
            if (!show) ProgressBar.Value = 0;
        }

        /// <summary>
        /// Turns an exception into a message for the user. A flattened AggregateException with
        /// exactly one inner exception is unwrapped recursively; one with several inner exceptions
        /// falls through to the generic text. The listed exception types show their own message, or
        /// a retry hint when it is blank. Cancellations and HTTP failures get fixed texts, and
        /// everything else gets the generic text. Because the list is checked first, an
        /// ObjectDisposedException shows its own message, since it derives from
        /// InvalidOperationException.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex == null) return "未知错误";
            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                AggregateException flattened = aggregate.Flatten();
                if (flattened.InnerExceptions.Count == 1)
                    return Friendly(flattened.InnerExceptions[0]);
            }
            if (ex is ApiTimeoutException || ex is ApiConnectionException ||
                ex is ApiException || ex is GameLaunchAuthorizationException ||
                ex is LoginConflictException || ex is InvalidOperationException ||
                ex is InvalidDataException || ex is IOException ||
                ex is UnauthorizedAccessException || ex is Win32Exception)
            {
                return string.IsNullOrWhiteSpace(ex.Message)
                    ? "操作失败，请重试" : ex.Message;
            }
            if (ex is OperationCanceledException) return "操作已取消，请重试";
            if (ex is HttpRequestException) return "无法连接服务器，请检查网络连接后重试";
            return "操作失败，请稍后重试";
        }

        /// <summary>
        /// Replaces every character not allowed in file names with an underscore, and treats null
        /// as "unknown"; for example, "1.2:beta" becomes "1.2_beta".
        /// </summary>
        private static string SafeFilePart(string value)
        {
            return string.Concat((value ?? "unknown").Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash for the
        /// updater's command line; null becomes an empty quoted string.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Starts at most one launcher usage session per login: it returns when there is no
        /// positive user id or a session id is already set. The id and stopwatch are set under the
        /// lock; reporting and starting the heartbeat happen outside it.
        /// </summary>
        private void StartLauncherUsageSession()
        {
            string sessionId;
            lock (_usageStateSync)
            {
                if (_session == null || _session.UserId <= 0 ||
                    !string.IsNullOrWhiteSpace(_launcherUsageSessionId))
                {
                    return;
                }
                _launcherUsageSessionId = Guid.NewGuid().ToString("D").ToLowerInvariant();
                _launcherUsageTimer = Stopwatch.StartNew();
                sessionId = _launcherUsageSessionId;
            }
            _usageReporter.TryDispatch();
            _usageReporter.Report("launcher", "IxmeRen", string.Empty, "IxmeRen Legacy",
                CurrentLauncherVersion, sessionId, "start", 0L, null);
            _usageHeartbeat.Start();
        }

        /// <summary>
        /// Reads and clears the id and stopwatch under the lock. The heartbeat stops even when no
        /// session was active, but the end report is sent only for a real session. Seconds are
        /// whole elapsed seconds, so 5999 ms reports 5.
        /// </summary>
        private void FinishLauncherUsageSession()
        {
            string sessionId;
            long seconds;
            lock (_usageStateSync)
            {
                sessionId = _launcherUsageSessionId;
                seconds = _launcherUsageTimer == null ? 0L
                    : Math.Max(0L, _launcherUsageTimer.ElapsedMilliseconds / 1000L);
                _launcherUsageSessionId = null;
                if (_launcherUsageTimer != null) _launcherUsageTimer.Stop();
                _launcherUsageTimer = null;
            }
            _usageHeartbeat.Stop();
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            _usageReporter.Report("launcher", "IxmeRen", string.Empty, "IxmeRen Legacy",
                CurrentLauncherVersion, sessionId, "end", seconds, null);
        }

        /// <summary>
        /// Replaces any tracked process and starts a new game session. The version is taken from
        /// _game at launch and kept for the heartbeat and end reports.
        /// </summary>
        private void StartGameUsageSession(Process process)
        {
            string sessionId;
            string version;
            lock (_usageStateSync)
            {
                _gameProcess = process;
                _gameUsageSessionId = Guid.NewGuid().ToString("D").ToLowerInvariant();
                _gameUsageVersion = _game != null ? _game.Version ?? string.Empty : string.Empty;
                _gameUsageTimer = Stopwatch.StartNew();
                sessionId = _gameUsageSessionId;
                version = _gameUsageVersion;
            }
            _usageReporter.Report("catalog", "PowerGridTycoon", "application", "电网大亨",
                version, sessionId, "start", 0L, null);
        }

        /// <summary>
        /// With expectedProcess null, whatever session is active is ended; logout and window close
        /// use this. With a process argument, the session ends only if that process is still the
        /// tracked one, so a late Exited from an earlier game cannot close a newer session.
        /// clearProcess also drops the tracked process, which is disposed outside the lock after
        /// the end report.
        /// </summary>
        private void FinishGameUsageSession(Process expectedProcess, bool clearProcess)
        {
            string sessionId;
            string version;
            long seconds;
            Process finished = null;
            lock (_usageStateSync)
            {
                if (expectedProcess != null && !ReferenceEquals(_gameProcess, expectedProcess))
                    return;
                sessionId = _gameUsageSessionId;
                version = _gameUsageVersion ?? string.Empty;
                seconds = _gameUsageTimer == null ? 0L
                    : Math.Max(0L, _gameUsageTimer.ElapsedMilliseconds / 1000L);
                _gameUsageSessionId = null;
                _gameUsageVersion = null;
                if (_gameUsageTimer != null) _gameUsageTimer.Stop();
                _gameUsageTimer = null;
                if (clearProcess &&
                    (expectedProcess == null || ReferenceEquals(_gameProcess, expectedProcess)))
                {
                    finished = _gameProcess;
                    _gameProcess = null;
                }
            }
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                _usageReporter.Report("catalog", "PowerGridTycoon", "application", "电网大亨",
                    version, sessionId, "end", seconds, null);
            }
            if (finished != null)
            {
                try { finished.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Process.Exited is raised on a thread-pool thread. The usage bookkeeping therefore runs
        /// here under the lock, while UI work is queued to the dispatcher unless shutdown has
        /// begun. A game exit also flags a quiz income retry, so the next timer tick claims pending
        /// rewards.
        /// </summary>
        private void GameProcess_Exited(object sender, EventArgs e)
        {
            FinishGameUsageSession(sender as Process, true);
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _quizIncomeRetryNeeded = true;
                    if (_game != null) UpdateGameText();
                    SetStatus("电网大亨已退出");
                }));
            }
        }

        /// <summary>
        /// If HasExited throws, the game is treated as not running. When the tracked process has
        /// exited, this method also closes its usage session, so a missed Exited event still ends
        /// the session the next time anything asks.
        /// </summary>
        private bool GameProcessRunning()
        {
            Process process;
            lock (_usageStateSync)
            {
                process = _gameProcess;
            }
            if (process == null) return false;
            try
            {
                if (!process.HasExited) return true;
            }
            catch
            {
                return false;
            }
            FinishGameUsageSession(process, true);
            return false;
        }

        /// <summary>
        /// The values are captured under the lock and reported outside it. The seconds sent are
        /// cumulative since each session started, not since the previous heartbeat.
        /// </summary>
        private void UsageHeartbeat_Tick(object sender, EventArgs e)
        {
            string launcherSessionId;
            string gameSessionId;
            string gameVersion;
            long launcherSeconds;
            long gameSeconds;
            lock (_usageStateSync)
            {
                launcherSessionId = _launcherUsageSessionId;
                gameSessionId = _gameUsageSessionId;
                gameVersion = _gameUsageVersion ?? string.Empty;
                launcherSeconds = _launcherUsageTimer == null ? 0L
                    : Math.Max(0L, _launcherUsageTimer.ElapsedMilliseconds / 1000L);
                gameSeconds = _gameUsageTimer == null ? 0L
                    : Math.Max(0L, _gameUsageTimer.ElapsedMilliseconds / 1000L);
            }
            if (!string.IsNullOrWhiteSpace(launcherSessionId))
            {
                _usageReporter.Report("launcher", "IxmeRen", string.Empty, "IxmeRen Legacy",
                    CurrentLauncherVersion, launcherSessionId, "heartbeat", launcherSeconds, null);
            }
            if (!string.IsNullOrWhiteSpace(gameSessionId))
            {
                _usageReporter.Report("catalog", "PowerGridTycoon", "application", "电网大亨",
                    gameVersion, gameSessionId, "heartbeat", gameSeconds, null);
            }
        }
    }
}
