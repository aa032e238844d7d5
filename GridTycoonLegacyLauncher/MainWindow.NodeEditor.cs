/*
 * Keeps the node editor authorization in step with the server and runs the local bridge server it
 * needs. RefreshNodeEditorAccessAsync fetches the grant, shows or hides the panel, and starts,
 * updates or stops _nodeEditorServer. A 50-second timer and refresh requests from the server call
 * it again. EnsureNodeEditorServer starts the bridge only when it is needed: when the user opens
 * the editor in a browser, or when LaunchGameAsync passes the game a bridge ticket.
 * ClearNodeEditorAccess resets all of this on every session change.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        private NodeEditorAccessInfo _nodeEditorAccess;
        private bool _nodeEditorAccessBusy;

        private async Task RefreshNodeEditorAccessAsync(
            UserSession expectedSession,
            int expectedGeneration,
            bool interactive)
        {
            // The busy flag prevents overlapping refreshes from the timer, the server events and
            // the open button.
            if (expectedSession == null || _nodeEditorAccessBusy) return;
            _nodeEditorAccessBusy = true;
            NodeEditorStatusText.Text = "正在同步节点编辑器权限…";
            if (interactive) SetStatus(NodeEditorStatusText.Text);
            try
            {
                NodeEditorAccessInfo access = await _api.GetNodeEditorAccessAsync(
                    expectedSession, _lifetime.Token);
                // A session change during the fetch throws here, so the old account's grant is
                // never stored.
                EnsureCurrentSession(expectedSession, expectedGeneration);
                _nodeEditorAccess = access;
                if (access.IsAuthorized(DateTimeOffset.UtcNow))
                {
                    NodeEditorPanel.Visibility = Visibility.Visible;
                    NodeEditorButton.IsEnabled = true;
                    NodeEditorStatusText.Text = "已授权（" + access.Grant + "）" +
                        (_nodeEditorServer.PendingOfflineCommandCount > 0
                            ? " · 待应用 " +
                              _nodeEditorServer.PendingOfflineCommandCount
                                .ToString(CultureInfo.InvariantCulture) + " 条"
                            : string.Empty);
                    // A running bridge is switched to the new grant. If it refuses, it is stopped
                    // and its error replaces the authorized text.
                    if (_nodeEditorServer.IsRunning)
                    {
                        string updateError;
                        if (!_nodeEditorServer.UpdateSession(
                                expectedSession.UserId.ToString(
                                    CultureInfo.InvariantCulture),
                                access,
                                out updateError))
                        {
                            _nodeEditorServer.Stop();
                            NodeEditorStatusText.Text = updateError;
                        }
                    }
                }
                else
                {
                    _nodeEditorServer.Stop();
                    // When the feature is enabled but this account lacks permission, the panel
                    // stays visible so the reason can be read; when the feature is off, the panel
                    // is hidden.
                    NodeEditorPanel.Visibility = access.Enabled
                        ? Visibility.Visible : Visibility.Collapsed;
                    NodeEditorButton.IsEnabled = false;
                    NodeEditorStatusText.Text = !access.Enabled
                        ? "节点编辑器功能尚未开放"
                        : access.ReasonCode == "login_required"
                            ? "请先登录后使用节点编辑器"
                            : "当前账号未获得节点编辑器权限";
                }
                // The 50-second refresh timer is started, or restarted, only after a successful
                // fetch.
                _nodeEditorAccessRefresh.Start();
            }
            catch
            {
                // On failure, an earlier grant that is still valid is kept along with the running
                // bridge, so a short outage does not cut off an authorized user. Without such a
                // grant, everything is shut down. The error is then rethrown to the caller.
                if (_nodeEditorAccess == null ||
                    !_nodeEditorAccess.IsAuthorized(DateTimeOffset.UtcNow))
                {
                    _nodeEditorServer.Stop();
                    _nodeEditorAccess = null;
                    NodeEditorPanel.Visibility = Visibility.Collapsed;
                    NodeEditorButton.IsEnabled = false;
                }
                NodeEditorStatusText.Text = "节点编辑器权限服务暂时不可用";
                throw;
            }
            finally { _nodeEditorAccessBusy = false; }
        }

        private async void NodeEditorAccessRefresh_Tick(object sender, EventArgs e)
        {
            if (_session == null || _nodeEditorAccessBusy) return;
            try
            {
                await RefreshNodeEditorAccessAsync(
                    _session, _sessionGeneration, false);
            }
            catch { }
        }

        /// <summary>
        /// The server event handlers queue their UI work on the dispatcher instead of touching
        /// controls directly.
        /// </summary>
        private void NodeEditorServer_AccessExpired(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NodeEditorButton.IsEnabled = false;
                NodeEditorStatusText.Text = "节点编辑器本次授权已过期，请刷新";
            }));
        }

        private void NodeEditorServer_OfflineQueueChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(UpdateNodeEditorQueueText));
        }

        private void NodeEditorServer_RemoteSessionRefreshRequested(
            object sender,
            EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (_session == null || _nodeEditorAccessBusy) return;
                try
                {
                    await RefreshNodeEditorAccessAsync(
                        _session, _sessionGeneration, false);
                }
                catch { }
            }));
        }

        private void UpdateNodeEditorQueueText()
        {
            // The pending command count is shown only while authorized; otherwise the current
            // status text is left as it is.
            if (_nodeEditorAccess == null ||
                !_nodeEditorAccess.IsAuthorized(DateTimeOffset.UtcNow))
            {
                return;
            }
            int pending = _nodeEditorServer.PendingOfflineCommandCount;
            NodeEditorStatusText.Text = "已授权（" + _nodeEditorAccess.Grant + "）" +
                (pending > 0
                    ? " · 待应用 " +
                      pending.ToString(CultureInfo.InvariantCulture) + " 条"
                    : string.Empty);
        }

        /// <summary>
        /// Returns true when the bridge is already running. Otherwise it starts the bridge with the
        /// node editor root, the manifest hash constant, the user id and the grant, and passes any
        /// error back through the out parameter.
        /// </summary>
        private bool EnsureNodeEditorServer(out string error)
        {
            error = string.Empty;
            if (_session == null || _nodeEditorAccess == null ||
                !_nodeEditorAccess.IsAuthorized(DateTimeOffset.UtcNow))
            {
                error = "当前账号没有有效的节点编辑器权限";
                return false;
            }
            if (_nodeEditorServer.IsRunning) return true;
            return _nodeEditorServer.Start(
                Paths.NodeEditorRoot,
                TrustedNodeEditorManifestSha256,
                _session.UserId.ToString(CultureInfo.InvariantCulture),
                _nodeEditorAccess,
                out error);
        }

        private async void OpenNodeEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            if (_nodeEditorAccessBusy)
            {
                MessageBox.Show("正在同步节点编辑器权限，请稍候。", "节点编辑器",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Access is refreshed only when it is missing or expired, and interactively, so
                // the status bar follows the refresh.
                if (_nodeEditorAccess == null ||
                    !_nodeEditorAccess.IsAuthorized(DateTimeOffset.UtcNow))
                {
                    await RefreshNodeEditorAccessAsync(
                        _session, _sessionGeneration, true);
                }
                string error;
                if (!EnsureNodeEditorServer(out error))
                    throw new InvalidOperationException(error);
                // A new one-time editor ticket is issued every time the editor is opened.
                if (!_nodeEditorServer.RenewEditorTicket())
                    throw new InvalidOperationException("无法生成节点编辑器一次性会话");
                Uri editorUrl;
                // The editor URL must be absolute and point to loopback. "localhost" is mapped to
                // the loopback address, and any other host is parsed as an IP address. A host name
                // other than localhost makes IPAddress.Parse throw, which ends in the message box
                // with Friendly's generic text.
                if (!Uri.TryCreate(_nodeEditorServer.EditorUrl,
                        UriKind.Absolute, out editorUrl) ||
                    !IPAddress.IsLoopback(
                        string.Equals(editorUrl.Host, "localhost",
                            StringComparison.OrdinalIgnoreCase)
                            ? IPAddress.Loopback
                            : IPAddress.Parse(editorUrl.Host)))
                {
                    throw new InvalidOperationException("节点编辑器本地地址无效");
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = editorUrl.AbsoluteUri,
                    UseShellExecute = true
                });
                NodeEditorStatusText.Text = "节点编辑器已在浏览器中打开";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Friendly(ex), "节点编辑器",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Stops the timer, drops the grant and stops the bridge. The busy flag is reset as well,
        /// so a refresh still running for the old session cannot block the first refresh for the
        /// new one.
        /// </summary>
        private void ClearNodeEditorAccess()
        {
            _nodeEditorAccessRefresh.Stop();
            _nodeEditorAccessBusy = false;
            _nodeEditorAccess = null;
            _nodeEditorServer.Stop();
            if (NodeEditorPanel != null)
                NodeEditorPanel.Visibility = Visibility.Collapsed;
            if (NodeEditorButton != null)
                NodeEditorButton.IsEnabled = false;
            if (NodeEditorStatusText != null)
                NodeEditorStatusText.Text = "登录后检查权限";
        }
    }
}
