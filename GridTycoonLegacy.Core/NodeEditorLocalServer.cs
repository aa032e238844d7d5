/*
 * Runs the node editor's local web endpoint, which works in a fixed order of calls. Start checks
 * access and file hashes, binds a free loopback port, loads the user's saved queue, then starts a
 * one-second timer and the accept loop. RenewEditorTicket and RenewGameTicket then mint the
 * tickets that EditorUrl and the game's bridge calls need. Browser requests go through Handle,
 * which trades the editor ticket for a session cookie and then serves files, session data and
 * command posts; game requests go through HandleBridge, which lists and acknowledges queued
 * commands. Shared fields are read and written under _sync, and events are raised only after that
 * lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// A loopback HTTP server for the node editor. It serves the editor's files only when their
    /// manifest hashes to the trusted SHA-256 and every listed file matches its own hash, lets the
    /// browser in with a one-time ticket, and bridges the editor's commands to the game: commands
    /// the game has not confirmed wait in an offline queue kept per user on disk.
    /// </summary>
    public sealed class NodeEditorLocalServer : IDisposable {
        /// <summary>
        /// The manifest whose hash must equal the trusted value before any listed file is checked.
        /// </summary>
        private const string ManifestName = "manifest.json";
        /// <summary>
        /// Cookie carrying the session value that is minted when the editor ticket is spent.
        /// </summary>
        private const string SessionCookie = "node_editor_session";
        /// <summary>How long before the remote bridge session ends the launcher is asked for fresh access.</summary>
        private static readonly TimeSpan RemoteRefreshLead = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The one lock taken by the timer, the request loop and the public methods alike.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Non-null exactly while running; Stop nulls it first, and the handlers check it under the
        /// lock so requests arriving after Stop are refused.
        /// </summary>
        private HttpListener _listener;
        private Timer _clock;
        private string _root;
        private string _userId;
        private NodeEditorAccessInfo _access;
        /// <summary>
        /// Relative paths, with any leading slash trimmed, mapped to verified full paths; only
        /// these are ever served.
        /// </summary>
        private Dictionary<string, string> _files;
        /// <summary>
        /// Pending commands, each with id, createdAtUtc and command; SaveQueue rewrites the user's
        /// file after each change.
        /// </summary>
        private List<Dictionary<string, object>> _queue = new List<Dictionary<string, object>>();
        private string _baseUrl = string.Empty;
        /// <summary>
        /// Empty means there is no unspent ticket, and an empty ticket is never accepted.
        /// </summary>
        private string _editorTicket = string.Empty;
        /// <summary>
        /// The value the browser's cookie must equal; cleared on expiry and by Stop.
        /// </summary>
        private string _editorSession = string.Empty;
        /// <summary>
        /// These flags make each event fire once per access period; Start and UpdateSession reset
        /// them.
        /// </summary>
        private bool _expiredSignalled;
        private bool _remoteRefreshSignalled;

        public event EventHandler AccessExpired;
        public event EventHandler OfflineQueueChanged;
        public event EventHandler RemoteSessionRefreshRequested;

        public bool IsRunning { get { lock (_sync) return _listener != null; } }
        public int PendingOfflineCommandCount { get { lock (_sync) return _queue.Count; } }
        /// <summary>
        /// Empty until RenewEditorTicket runs, and empty again once the first page load has spent
        /// the ticket.
        /// </summary>
        public string EditorUrl { get { lock (_sync) return _editorTicket.Length == 0 ? string.Empty : _baseUrl + "?ticket=" + _editorTicket; } }
        public string BridgeUrl { get { lock (_sync) return _listener == null ? string.Empty : _baseUrl + "bridge/"; } }
        /// <summary>
        /// Empty until RenewGameTicket runs; while it is empty, every bridge request gets 403.
        /// </summary>
        public string GameTicket { get; private set; } = string.Empty;

        public bool Start(string root, string trustedManifestSha256, string userId, NodeEditorAccessInfo access, out string error) {
            // Stopping first means a restart drops the old listener, timer and tickets.
            Stop();
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(userId) || access == null || !access.IsAuthorized(DateTimeOffset.UtcNow)) {
                error = "当前账号没有有效的节点编辑器权限";
                return false;
            }
            // Files are verified before any port is bound, so nothing listens when a check fails.
            Dictionary<string, string> files = VerifiedFiles(root, trustedManifestSha256, out error);
            if (files == null) return false;
            var listener = new HttpListener();
            int port;
            try {
                // Port 0 asks the OS for a free loopback port, which is read back and released so
                // HttpListener can bind to it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/");
                listener.Start();
            } catch (Exception ex) {
                // The listener never started, so it is only closed, and the error carries the
                // exception message.
                listener.Close();
                error = "节点编辑器本地服务启动失败：" + ex.Message;
                return false;
            }
            lock (_sync) {
                _listener = listener;
                _root = Path.GetFullPath(root);
                _files = files;
                _userId = userId;
                _access = access;
                _expiredSignalled = _remoteRefreshSignalled = false;
                _baseUrl = "http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/";
                // The queue is reloaded from this user's file, so commands left unconfirmed in an
                // earlier run reappear.
                _queue = LoadQueue(QueueFile(userId));
                // The timer first fires one second after Start and then every second.
                _clock = new Timer(delegate { CheckAccess(); }, null, 1000, 1000);
            }
            // The accept loop runs in the background; Start returns without waiting for a request.
            Task.Run(() => ServeAsync(listener));
            return true;
        }

        /// <summary>Takes refreshed access for the same user; another user or unauthorised access is refused.</summary>
        public bool UpdateSession(string userId, NodeEditorAccessInfo access, out string error) {
            error = string.Empty;
            lock (_sync) {
                // Refused when not running, or when the user id differs under an ordinal,
                // case-sensitive comparison.
                if (_listener == null || !string.Equals(userId, _userId, StringComparison.Ordinal)) {
                    error = "节点编辑器会话属于其他账号，请重新打开";
                    return false;
                }
                if (access == null || !access.IsAuthorized(DateTimeOffset.UtcNow)) {
                    error = "当前账号没有有效的节点编辑器权限";
                    return false;
                }
                // The flags are cleared so the new access can raise expiry and refresh events
                // again.
                _access = access;
                _expiredSignalled = _remoteRefreshSignalled = false;
                return true;
            }
        }

        public bool RenewEditorTicket() {
            lock (_sync) {
                // Each call replaces the previous ticket, so a URL built with an earlier ticket
                // stops working.
                if (_listener == null || !_access.IsAuthorized(DateTimeOffset.UtcNow)) return false;
                _editorTicket = NewTicket();
                return true;
            }
        }

        public bool RenewGameTicket() {
            lock (_sync) {
                // A game still holding the previous ticket gets 403 from the bridge after this.
                if (_listener == null || !_access.IsAuthorized(DateTimeOffset.UtcNow)) return false;
                GameTicket = NewTicket();
                return true;
            }
        }

        /// <summary>Closes the listener and spends every ticket; the offline queue stays on disk.</summary>
        public void Stop() {
            HttpListener listener;
            lock (_sync) {
                // The listener is taken out under the lock and closed outside it; closing makes
                // GetContextAsync fail, which ends ServeAsync.
                listener = _listener;
                _listener = null;
                if (_clock != null) _clock.Dispose();
                _clock = null;
                // The in-memory queue, user id and access are left as they were; only the tickets,
                // session and address are cleared.
                _editorTicket = _editorSession = _baseUrl = string.Empty;
                GameTicket = string.Empty;
            }
            if (listener != null) listener.Close();
        }

        public void Dispose() {
            Stop();
        }

        /// <summary>
        /// The manifest lists each file's SHA-256 under "files"; null and a Chinese message when the
        /// manifest or any listed file does not match.
        /// </summary>
        private static Dictionary<string, string> VerifiedFiles(string root, string trustedManifestSha256, out string error) {
            // Set in advance so every early null return carries this message; it is cleared only
            // on success.
            error = "节点编辑器文件缺失或未通过校验";
            try {
                string manifest = Path.Combine(root, ManifestName);
                if (!File.Exists(manifest) || !string.Equals(PackageService.ComputeSha256(manifest), (trustedManifestSha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return null;
                var files = new Dictionary<string, string>(StringComparer.Ordinal);
                // The trailing separator keeps a sibling folder such as "rootX" from passing as
                // inside "root".
                string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var pair in Json.Object(Json.Value(Json.Object(Json.Deserialize(File.ReadAllText(manifest, Encoding.UTF8))), "files"))) {
                    // GetFullPath resolves "..", so a key like "../x" lands outside rootPrefix and
                    // fails the check below.
                    string path = Path.GetFullPath(Path.Combine(root, pair.Key.Replace('/', Path.DirectorySeparatorChar)));
                    if (!path.StartsWith(rootPrefix, StringComparison.Ordinal) || !File.Exists(path) ||
                        !string.Equals(PackageService.ComputeSha256(path), Convert.ToString(pair.Value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)) return null;
                    // Stored without a leading slash to match request paths, which Handle also
                    // trims.
                    files[pair.Key.TrimStart('/')] = path;
                }
                error = string.Empty;
                return files;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// The loop ends only when GetContextAsync throws, as it does after Stop closes the
        /// listener.
        /// </summary>
        private async Task ServeAsync(HttpListener listener) {
            while (true) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                // Handle runs synchronously, so requests are served one at a time; an exception it
                // throws gets a 500 JSON reply.
                try { Handle(context); }
                catch { Reply(context, 500, new Dictionary<string, object> { { "error", "节点编辑器本地服务出错" } }); }
            }
        }

        private void Handle(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            // The leading slash is trimmed, so the root page has the empty path.
            string path = request.Url.AbsolutePath.TrimStart('/');
            // Bridge requests are checked by the game ticket, not by the browser cookie, so they
            // branch off first.
            if (path.StartsWith("bridge/", StringComparison.Ordinal)) {
                HandleBridge(context, path.Substring("bridge/".Length));
                return;
            }
            Cookie cookie = request.Cookies[SessionCookie];
            lock (_sync) {
                // Every browser request is checked again against the access expiry.
                if (_listener == null || !_access.IsAuthorized(DateTimeOffset.UtcNow)) {
                    Reply(context, 403, new Dictionary<string, object> { { "error", "节点编辑器授权已过期" } });
                    return;
                }
                string ticket = request.QueryString["ticket"];
                if (path.Length == 0 && ticket != null) {
                    // The first page load spends the ticket and opens the browser's session.
                    if (_editorTicket.Length == 0 || !string.Equals(ticket, _editorTicket, StringComparison.Ordinal)) {
                        Reply(context, 403, new Dictionary<string, object> { { "error", "节点编辑器会话已使用或无效" } });
                        return;
                    }
                    // The ticket is cleared before the reply, so reloading the same URL gets 403.
                    _editorTicket = string.Empty;
                    _editorSession = NewTicket();
                    // HttpOnly keeps page scripts from reading the cookie, and SameSite=Strict
                    // keeps other sites' pages from sending it.
                    context.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + _editorSession + "; Path=/; HttpOnly; SameSite=Strict");
                    path = "index.html";
                } else if (cookie == null || _editorSession.Length == 0 || !string.Equals(cookie.Value, _editorSession, StringComparison.Ordinal)) {
                    Reply(context, 403, new Dictionary<string, object> { { "error", "请从启动器打开节点编辑器" } });
                    return;
                }
                if (path == "api/session") {
                    // Expiry times use the round-trip "o" format, or "" when unknown.
                    Reply(context, 200, new Dictionary<string, object> {
                        { "userId", _userId }, { "grant", _access.Grant }, { "expiresAtUtc", Text(_access.SessionExpiresAtUtc) },
                        { "remoteBridgeUrl", _access.RemoteBridgeUrl == null ? string.Empty : _access.RemoteBridgeUrl.AbsoluteUri },
                        { "remoteSessionTicket", _access.RemoteSessionTicket ?? string.Empty },
                        { "remoteSessionExpiresAtUtc", Text(_access.RemoteSessionExpiresAtUtc) }, { "pending", _queue.Count }
                    });
                    return;
                }
                if (path == "api/commands" && request.HttpMethod == "POST") {
                    // The body is parsed before anything is queued, so JSON that fails to parse
                    // throws, gets a 500 and adds nothing; the fresh id is what the game later
                    // acknowledges.
                    var command = new Dictionary<string, object> {
                        { "id", Guid.NewGuid().ToString("N") }, { "createdAtUtc", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                        { "command", Json.Deserialize(ReadBody(request)) }
                    };
                    _queue.Add(command);
                    SaveQueue();
                    Reply(context, 200, new Dictionary<string, object> { { "id", command["id"] }, { "pending", _queue.Count } });
                } else {
                    string file;
                    // Only files from the verified manifest are served; any other path gets 404.
                    if (!_files.TryGetValue(path, out file)) {
                        Reply(context, 404, new Dictionary<string, object> { { "error", "文件不存在" } });
                        return;
                    }
                    byte[] bytes = File.ReadAllBytes(file);
                    // Content type comes from the extension; anything that is neither .html nor
                    // .js is sent as octet-stream.
                    context.Response.ContentType = path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "text/html; charset=utf-8" : path.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ? "text/javascript" : "application/octet-stream";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return;
                }
            }
            // Only a command post reaches this line, since every other branch returns early.
            Raise(OfflineQueueChanged);
        }

        /// <summary>The game, with its ticket, takes the queued commands and confirms each one it applied.</summary>
        private void HandleBridge(HttpListenerContext context, string path) {
            bool changed = false;
            lock (_sync) {
                // The X-Bridge-Ticket header is read first, then the ticket query value.
                string ticket = context.Request.Headers["X-Bridge-Ticket"] ?? context.Request.QueryString["ticket"];
                if (_listener == null || GameTicket.Length == 0 || !string.Equals(ticket, GameTicket, StringComparison.Ordinal)) {
                    Reply(context, 403, new Dictionary<string, object> { { "error", "游戏桥接票据无效" } });
                    return;
                }
                if (path == "commands" && context.Request.HttpMethod == "GET") {
                    // Commands stay queued until acknowledged, so fetching twice returns the same
                    // items.
                    Reply(context, 200, new Dictionary<string, object> { { "items", new List<Dictionary<string, object>>(_queue) } });
                    return;
                }
                const string ack = "commands/";
                if (path.StartsWith(ack, StringComparison.Ordinal) && path.EndsWith("/ack", StringComparison.Ordinal) && context.Request.HttpMethod == "POST") {
                    // For "commands/abc/ack" the id is "abc".
                    string id = path.Substring(ack.Length, path.Length - ack.Length - "/ack".Length);
                    // An id that matches nothing gives 404 with the pending count, and no save or
                    // event follows.
                    changed = _queue.RemoveAll(item => Json.String(item, "id") == id) > 0;
                    if (changed) SaveQueue();
                    Reply(context, changed ? 200 : 404, new Dictionary<string, object> { { "pending", _queue.Count } });
                } else {
                    Reply(context, 404, new Dictionary<string, object> { { "error", "未知的桥接请求" } });
                    return;
                }
            }
            if (changed) Raise(OfflineQueueChanged);
        }

        /// <summary>Each second: ends the editor's access when it expires, and asks for fresh access shortly before the remote bridge session ends.</summary>
        private void CheckAccess() {
            // The event is chosen under the lock and raised after it is released.
            EventHandler fire = null;
            lock (_sync) {
                if (_listener == null) return;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Expiry wins over refresh; the ticket and session are cleared, so even renewed
                // access needs a fresh editor ticket.
                if (!_expiredSignalled && !_access.IsAuthorized(now)) {
                    _expiredSignalled = true;
                    _editorTicket = _editorSession = string.Empty;
                    fire = AccessExpired;
                } else if (!_remoteRefreshSignalled && _access.RemoteBridgeUrl != null && _access.RemoteSessionExpiresAtUtc.HasValue &&
                    _access.RemoteSessionExpiresAtUtc.Value - RemoteRefreshLead <= now) {
                    // With remote expiry at time T, this fires on the first tick at or after T
                    // minus 60 seconds, and only once until the flags are reset.
                    _remoteRefreshSignalled = true;
                    fire = RemoteSessionRefreshRequested;
                }
            }
            Raise(fire);
        }

        private void Raise(EventHandler handler) {
            // Handlers run on the calling thread, which is the timer's or the request loop's.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private string QueueFile(string userId) {
            // One file per user id, so each account keeps its own queue.
            return Path.Combine(Paths.NodeEditorDataRoot, "offline-queue-" + userId + ".json");
        }

        private static List<Dictionary<string, object>> LoadQueue(string file) {
            var queue = new List<Dictionary<string, object>>();
            try {
                if (File.Exists(file))
                    foreach (object item in Json.Array(Json.Deserialize(File.ReadAllText(file, Encoding.UTF8)))) {
                        var row = Json.Object(item);
                        if (row != null) queue.Add(row);
                    }
            } catch { }
            return queue;
        }

        private void SaveQueue() {
            Directory.CreateDirectory(Paths.NodeEditorDataRoot);
            // The whole queue is rewritten as UTF-8 without a BOM on each save.
            File.WriteAllText(QueueFile(_userId), Json.Serialize(_queue), new UTF8Encoding(false));
        }

        private static string ReadBody(HttpListenerRequest request) {
            // The body is read as UTF-8 whatever charset the request declares.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        /// <summary>
        /// Every reply built here is JSON and closes the response.
        /// </summary>
        private static void Reply(HttpListenerContext context, int status, Dictionary<string, object> body) {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Text(DateTimeOffset? value) {
            return value.HasValue ? value.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty;
        }

        private static string NewTicket() {
            // 24 bytes from the cryptographic generator give 48 lowercase hex characters.
            byte[] bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
