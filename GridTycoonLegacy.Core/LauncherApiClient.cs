/*
 * Talks to the hub's launcher API in JSON and maps the replies into the launcher's model objects.
 * Every call goes through SendAsync, which prefixes Root and adds the session's bearer token when
 * a session is given. SendAsync also turns refusals, time-outs and connection failures into the
 * exception types declared at the top. List endpoints go through ItemsAsync, which reads an
 * "items" array. One HttpClient with a 30-second time-out serves every call of an instance and is
 * released by Dispose. The hashed device id is computed once per process, sent with login,
 * validation, logout and launch-grant requests, and compared with the device named in a returned
 * grant.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// LoginAsync raises this in place of an ApiException whose code is login_conflict, and it
    /// keeps the server's message.
    /// </summary>
    public sealed class LoginConflictException : Exception {
        public LoginConflictException(string message) : base(message) { }
    }

    /// <summary>
    /// StatusCode is the HTTP status, or 200 for a successful reply the client could not use.
    /// ApiCode is the server's code field or a client code such as invalid_response. SendAsync also
    /// stores the reply's purchaseUrl in Data.
    /// </summary>
    public sealed class ApiException : Exception {
        public int StatusCode { get; private set; }
        public string ApiCode { get; private set; }
        public ApiException(string message, int statusCode, string apiCode) : base(message) { StatusCode = statusCode; ApiCode = apiCode; }
    }

    /// <summary>
    /// RequestTimeout carries the HttpClient time-out that was in force when the request was
    /// abandoned.
    /// </summary>
    public sealed class ApiTimeoutException : TimeoutException {
        public TimeSpan RequestTimeout { get; private set; }
        public ApiTimeoutException(string message, TimeSpan requestTimeout, Exception innerException) : base(message, innerException) { RequestTimeout = requestTimeout; }
    }

    public sealed class ApiConnectionException : Exception {
        public ApiConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// StatusCode is 402 or 403 when the server refused, and 200 when the returned grant failed the
    /// client's own checks. The constructor turns a null PurchaseUrl or ReasonCode into an empty
    /// string.
    /// </summary>
    public sealed class GameLaunchAuthorizationException : Exception {
        public int StatusCode { get; private set; }
        public string PurchaseUrl { get; private set; }
        public string ReasonCode { get; private set; }
        public GameLaunchAuthorizationException(string message, int statusCode, string purchaseUrl, string reasonCode, Exception innerException = null) : base(message, innerException) {
            StatusCode = statusCode; PurchaseUrl = purchaseUrl ?? string.Empty; ReasonCode = reasonCode ?? string.Empty;
        }
    }

    /// <summary>
    /// The hub's launcher API. Its root is ProductConstants.ApiRoot unless the environment variable
    /// IXMEREN_API_ROOT names another.
    /// </summary>
    public sealed class ApiClient : IDisposable {
        /// <summary>
        /// Lazy, so the registry read and the hash happen at most once per process, on the first
        /// use of DeviceId.
        /// </summary>
        private static readonly Lazy<string> Device = new Lazy<string>(ComputeDeviceId);

        public HttpClient Http { get; private set; }

        public ApiClient() {
            // Every request made through this instance is cut off after 30 seconds, and SendAsync
            // reports that as ApiTimeoutException.
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        internal static string Root {
            get {
                // The variable is read on every request, so a change takes effect on the next
                // call. Trailing slashes are trimmed because the paths appended here start with
                // '/', as LauncherApi does.
                string root = Environment.GetEnvironmentVariable("IXMEREN_API_ROOT");
                return (string.IsNullOrWhiteSpace(root) ? ProductConstants.ApiRoot : root.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// A SHA-256 of the machine id, so the server can tell devices apart without learning the id.
        /// </summary>
        internal static string DeviceId { get { return Device.Value; } }

        /// <summary>
        /// Posts the credentials together with the device id and launcher version, then builds a
        /// UserSession from the reply.
        /// </summary>
        public async Task<UserSession> LoginAsync(string username, string password, bool remember, bool forceTakeover, string launcherVersion, CancellationToken cancellationToken) {
            Dictionary<string, object> data;
            try {
                data = await SendAsync(HttpMethod.Post, ProductConstants.LoginPath, null, new Dictionary<string, object> {
                    { "username", username ?? string.Empty }, { "password", password ?? string.Empty }, { "remember", remember },
                    { "force_takeover", forceTakeover }, { "launcher_version", launcherVersion ?? string.Empty }, { "device_id", DeviceId }
                }, cancellationToken).ConfigureAwait(false);
            } catch (ApiException ex) when (ex.ApiCode == "login_conflict") {
                // The login_conflict code becomes its own exception type. Other refusals pass
                // through as ApiException.
                throw new LoginConflictException(ex.Message);
            }
            var session = new UserSession {
                UserId = Json.Long(data, "user_id"),
                Username = Json.String(data, "username"),
                DisplayName = Json.String(data, "display_name"),
                Email = Json.String(data, "email"),
                Balance = Json.String(data, "balance"),
                Logo = Json.String(data, "logo"),
                AvatarUrl = Json.String(data, "avatar_url"),
                SessionToken = Json.String(data, "session_token"),
                SessionExpires = Json.String(data, "session_expires"),
                DeviceLimit = Json.Int(data, "device_limit"),
                BoundDeviceCount = Json.Int(data, "bound_device_count"),
                UsageCount = Json.Int(data, "usage_count")
            };
            // A success reply without a positive user id or a session token is treated as an
            // invalid response.
            if (session.UserId <= 0 || session.SessionToken.Length == 0) throw new ApiException("登录响应缺少账号或会话信息", 200, "invalid_response");
            // Paid application ids are stored as strings, whatever JSON type they arrive in.
            foreach (object id in Json.Array(Json.Value(data, "paid_application_ids"))) session.PaidApplicationIds.Add(Convert.ToString(id));
            return session;
        }

        /// <summary>
        /// False when the server no longer accepts the session. With reportHardware, the hardware
        /// payload goes along once it has been collected, and a confirmed report sets
        /// HardwareReportComplete.
        /// </summary>
        public async Task<bool> ValidateSessionAsync(UserSession session, bool reportHardware, string launcherVersion, CancellationToken cancellationToken) {
            // A missing session or token counts as not valid, and no request is sent.
            if (session == null || string.IsNullOrWhiteSpace(session.SessionToken)) return false;
            var body = new Dictionary<string, object> { { "launcher_version", launcherVersion ?? string.Empty }, { "device_id", DeviceId } };
            // The hardware payload goes along only when collection succeeded. Otherwise the
            // session is still validated without it.
            HardwarePayloadResult hardware = reportHardware ? HardwareProfileCollector.Current(launcherVersion) : null;
            if (hardware != null && hardware.Collected) body["hardware"] = hardware.Payload;
            Dictionary<string, object> data;
            try {
                data = await SendAsync(HttpMethod.Post, ProductConstants.ValidatePath, session, body, cancellationToken).ConfigureAwait(false);
            } catch (ApiException ex) when (ex.StatusCode == 401 || ex.StatusCode == 403) {
                return false;
            }
            if (!Json.Bool(data, "valid")) return false;
            // HardwareReportComplete is set only when hardware was actually sent and the server
            // confirms it was recorded. This method never clears it.
            if (body.ContainsKey("hardware") && Json.Bool(data, "hardware_recorded")) session.HardwareReportComplete = true;
            return true;
        }

        public async Task LogoutAsync(UserSession session, CancellationToken cancellationToken) {
            // Nothing is sent when there is no token.
            if (session == null || string.IsNullOrWhiteSpace(session.SessionToken)) return;
            await SendAsync(HttpMethod.Post, ProductConstants.LogoutPath, session, new Dictionary<string, object> { { "device_id", DeviceId } }, cancellationToken).ConfigureAwait(false);
        }

        public async Task ReportUsageEventAsync(UserSession session, UsageEvent item, CancellationToken cancellationToken) {
            // Needs a non-null session, because its token is read here for the payload built by
            // UsageEventQueue.RequestPayload.
            await SendAsync(HttpMethod.Post, ProductConstants.UsageEventsPath, session, UsageEventQueue.RequestPayload(item, session.SessionToken, DeviceId), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Base path for launcher endpoints that are not listed in ProductConstants. It is appended
        /// to Root like any other path.
        /// </summary>
        private const string LauncherApi = "/wp-json/simsub/v1/launcher/";

        public async Task<PlayerData> GetPlayerDataAsync(UserSession session, CancellationToken cancellationToken) {
            // Loaded is set so that fetched data can be told apart from a default PlayerData.
            Dictionary<string, object> data = await SendAsync(HttpMethod.Get, ProductConstants.PlayerDataPath, session, null, cancellationToken).ConfigureAwait(false);
            return new PlayerData {
                Loaded = true,
                HubVoucherBalance = Json.String(data, "hubVoucherBalance"),
                GridVoucherBalance = Json.String(data, "gridVoucherBalance"),
                PendingGridVoucherBalance = Json.String(data, "pendingGridVoucherBalance"),
                GoldBalance = Json.String(data, "goldBalance"),
                GameBalance = Json.String(data, "gameBalance"),
                RevenueWallet = RevenueWalletSnapshot.Read(Json.Object(Json.Value(data, "revenueWallet"))),
                LifetimeRevenue = Json.String(data, "lifetimeRevenue"),
                PlayerLevel = Json.Int(data, "playerLevel"),
                HasCloudSave = Json.Bool(data, "hasCloudSave"),
                GameDate = Json.String(data, "gameDate"),
                PlayHours = Json.String(data, "playHours"),
                CompletedCampaigns = Json.Int(data, "completedCampaigns")
            };
        }

        public async Task<List<VersionRecord>> GetVersionHistoryAsync(CancellationToken cancellationToken) {
            var result = new List<VersionRecord>();
            // Each item of the versions list becomes one VersionRecord. Items that are not objects
            // were already dropped by ItemsAsync.
            foreach (Dictionary<string, object> row in await ItemsAsync(ProductConstants.VersionsPath, null, cancellationToken).ConfigureAwait(false))
                result.Add(new VersionRecord { Version = Json.String(row, "version"), Title = Json.String(row, "title"), Time = Json.String(row, "time"), Description = Json.String(row, "description") });
            return result;
        }

        public async Task<FullLauncherRelease> GetFullLauncherReleaseAsync(CancellationToken cancellationToken) {
            // No session is passed, so the request carries no bearer header.
            Dictionary<string, object> data = await SendAsync(HttpMethod.Get, LauncherApi + "full-release", null, null, cancellationToken).ConfigureAwait(false);
            return new FullLauncherRelease {
                Version = Json.String(data, "version"), Title = Json.String(data, "title"),
                InstallerUrl = Json.String(data, "installerUrl"), FullZipUrl = Json.String(data, "fullZipUrl"),
                InstallerEnabled = Json.Bool(data, "installerEnabled"), FullZipEnabled = Json.Bool(data, "fullZipEnabled")
            };
        }

        public async Task<List<LeaderboardEntry>> GetPlayerRankingsAsync(string metric, int limit, CancellationToken cancellationToken) {
            var result = new List<LeaderboardEntry>();
            // metric is escaped for the query string, and a null metric becomes empty. limit is
            // sent as the plain integer.
            string path = LauncherApi + "rankings?metric=" + Uri.EscapeDataString(metric ?? string.Empty) + "&limit=" + limit;
            foreach (Dictionary<string, object> row in await ItemsAsync(path, null, cancellationToken).ConfigureAwait(false))
                result.Add(new LeaderboardEntry {
                    Rank = Json.Int(row, "rank"), UserId = Json.String(row, "userId"), Name = Json.String(row, "name"),
                    Level = Json.Int(row, "level"), Balance = Json.String(row, "balance"), Revenue = Json.String(row, "revenue"),
                    Hours = Json.String(row, "hours"), Debt = Json.String(row, "debt"), DebtTitleZh = Json.String(row, "debtTitleZh"),
                    DebtTitleEn = Json.String(row, "debtTitleEn"), MetricValue = Json.String(row, "metricValue"),
                    MetricUnit = Json.String(row, "metricUnit"), UpdatedAt = Json.String(row, "updatedAt")
                });
            return result;
        }

        public async Task<List<ComplaintRankingEntry>> GetComplaintRankingsAsync(CancellationToken cancellationToken) {
            var result = new List<ComplaintRankingEntry>();
            // No session is passed. Rows keep the server's order, and ranks come from the rows
            // rather than from their position.
            foreach (Dictionary<string, object> row in await ItemsAsync(LauncherApi + "complaint-rankings", null, cancellationToken).ConfigureAwait(false))
                result.Add(new ComplaintRankingEntry {
                    Rank = Json.Int(row, "rank"), Name = Json.String(row, "name"), Count = Json.Int(row, "count"),
                    Complainants = Json.Int(row, "complainants"), ResponseRate = Json.Int(row, "responseRate"), TopProblem = Json.String(row, "topProblem")
                });
            return result;
        }

        public async Task<NodeEditorAccessInfo> GetNodeEditorAccessAsync(UserSession session, CancellationToken cancellationToken) {
            Dictionary<string, object> data = await SendAsync(HttpMethod.Get, ProductConstants.NodeEditorAccessPath, session, null, cancellationToken).ConfigureAwait(false);
            // Receives the parsed bridge address. A missing or relative remoteBridgeUrl leaves
            // RemoteBridgeUrl null.
            Uri bridge;
            var access = new NodeEditorAccessInfo {
                Enabled = Json.Bool(data, "enabled"), Allowed = Json.Bool(data, "allowed"), Grant = Json.String(data, "grant"),
                ReasonCode = Json.String(data, "reasonCode"), EntitlementExpiresAtUtc = Time(data, "entitlementExpiresAtUtc"),
                SessionExpiresAtUtc = Time(data, "sessionExpiresAtUtc"), RemoteSessionTicket = Json.String(data, "remoteSessionTicket"),
                RemoteSessionExpiresAtUtc = Time(data, "remoteSessionExpiresAtUtc"),
                RemoteBridgeUrl = Uri.TryCreate(Json.String(data, "remoteBridgeUrl"), UriKind.Absolute, out bridge) ? bridge : null
            };
            // Modes and MatchedModes start as empty lists in the constructor and are filled here.
            // IsAuthorized needs the grant name in both.
            foreach (object mode in Json.Array(Json.Value(data, "modes"))) access.Modes.Add(Convert.ToString(mode));
            foreach (object mode in Json.Array(Json.Value(data, "matchedModes"))) access.MatchedModes.Add(Convert.ToString(mode));
            return access;
        }

        public async Task<LauncherCommerceState> GetCommerceStateAsync(UserSession session, CancellationToken cancellationToken) {
            // LauncherCommerceState.Parse reads the reply.
            return LauncherCommerceState.Parse(await SendAsync(HttpMethod.Get, LauncherApi + "commerce", session, null, cancellationToken).ConfigureAwait(false));
        }

        /// <summary>Moves the pending quiz income into the revenue wallet; "claim.deferred" says it is to be tried again later.</summary>
        public Task<Dictionary<string, object>> ClaimQuizIncomeAsync(UserSession session, CancellationToken cancellationToken) {
            // An empty object is sent as the body rather than no body, so the request still
            // carries JSON content. The raw reply is returned.
            return SendAsync(HttpMethod.Post, ProductConstants.GridClaimPath, session, new Dictionary<string, object>(), cancellationToken);
        }

        /// <summary>
        /// Sends the same request as ClaimQuizIncomeAsync and discards the reply.
        /// </summary>
        public Task ClaimPendingGridVouchersAsync(UserSession session, CancellationToken cancellationToken) {
            return ClaimQuizIncomeAsync(session, cancellationToken);
        }

        /// <summary>
        /// A refusal, or a grant that is not signed for this game, edition and device, ends in
        /// GameLaunchAuthorizationException.
        /// </summary>
        public async Task<GameLaunchGrant> RequestGameLaunchGrantAsync(UserSession session, string launcherVersion, string gameVersion, CancellationToken cancellationToken) {
            Dictionary<string, object> data;
            try {
                // The request names the game product, the edition and this device. The reply is
                // checked against the same three values below.
                data = await SendAsync(HttpMethod.Post, ProductConstants.GameLaunchGrantPath, session, new Dictionary<string, object> {
                    { "productId", ProductConstants.GameProductId }, { "editionId", ProductConstants.GameEditionId }, { "deviceId", DeviceId },
                    { "launcherVersion", launcherVersion ?? string.Empty }, { "gameVersion", gameVersion ?? string.Empty }
                }, cancellationToken).ConfigureAwait(false);
            } catch (ApiException ex) when (ex.StatusCode == 402 || ex.StatusCode == 403) {
                // 402 and 403 become GameLaunchAuthorizationException, carrying the purchase page
                // that SendAsync stored in Data and the server's code as the reason. Other
                // failures pass through unchanged.
                throw new GameLaunchAuthorizationException(ex.Message, ex.StatusCode, Convert.ToString(ex.Data["purchaseUrl"]), ex.ApiCode, ex);
            }
            var grant = new GameLaunchGrant {
                GrantToken = Json.String(data, "grantToken"), GrantId = Json.String(data, "grantId"),
                IssuedAtUtc = UnixTime(data, "issuedAt"), ExpiresAtUtc = UnixTime(data, "expiresAt"),
                ProductId = Json.String(data, "productId"), EditionId = Json.String(data, "editionId"), DeviceId = Json.String(data, "deviceId"),
                AccessTier = Json.String(data, "accessTier"), AccessPolicyVersion = Json.Int(data, "accessPolicyVersion"),
                Capabilities = Json.Object(Json.Value(data, "capabilities")), Allowed = Json.Bool(data, "allowed"),
                EnforcementEnabled = Json.Bool(data, "enforcementEnabled"), EntitlementStatus = Json.String(data, "entitlementStatus"),
                Channel = Json.String(data, "channel"), PurchaseUrl = Json.String(data, "purchaseUrl")
            };
            // ExpiresAt keeps a round-trip ("o") text copy of the expiry, or empty when the server
            // sent none.
            grant.ExpiresAt = grant.ExpiresAtUtc.HasValue ? grant.ExpiresAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty;
            // A grant that passes the token check must still be for this game, this edition and
            // this device. Any failure is reported with status 200 and reason grant_invalid,
            // because the server did answer.
            if (!GameAccessPolicy.SignedGrantMatches(grant) || grant.ProductId != ProductConstants.GameProductId ||
                grant.EditionId != ProductConstants.GameEditionId || grant.DeviceId != DeviceId) {
                throw new GameLaunchAuthorizationException("服务器返回的游戏启动授权无效", 200, grant.PurchaseUrl, "grant_invalid");
            }
            return grant;
        }

        /// <summary>The manifest's address follows the API root, so a stand-in hub serves it too.</summary>
        public async Task<LauncherManifest> GetLauncherManifestAsync(CancellationToken cancellationToken) {
            // Only the path of the configured manifest URL is kept and requested from Root, so the
            // host in that URL plays no part. Example: a manifest URL whose path is /x/m.json
            // gives the request path /x/m.json.
            Dictionary<string, object> data = await SendAsync(HttpMethod.Get, new Uri(ProductConstants.LauncherManifestUrl).AbsolutePath, null, null, cancellationToken).ConfigureAwait(false);
            // A missing size stays null rather than 0. A missing enabled flag counts as enabled,
            // in line with the manifest's default of true.
            return new LauncherManifest {
                Version = Json.String(data, "version"), PackageUrl = Json.String(data, "packageUrl"), Sha256 = Json.String(data, "sha256"),
                Size = Json.Value(data, "size") == null ? (long?)null : Json.Long(data, "size"), Mandatory = Json.Bool(data, "mandatory"),
                Enabled = Json.Value(data, "enabled") == null || Json.Bool(data, "enabled"), Notes = Json.String(data, "notes")
            };
        }

        /// <summary>The game's row of the public contents table.</summary>
        public async Task<GameCatalogEntry> GetGridTycoonCatalogAsync(CancellationToken cancellationToken) {
            // Scans the public catalog for a row whose EnglishName equals the game's name exactly,
            // and returns the first match.
            foreach (Dictionary<string, object> row in await ItemsAsync(ProductConstants.CatalogPath, null, cancellationToken).ConfigureAwait(false)) {
                if (Json.String(row, "EnglishName") != ProductConstants.GameEnglishName) continue;
                return new GameCatalogEntry {
                    AppId = Json.String(row, "Appid"), Version = Json.String(row, "Version"),
                    Description = Json.String(row, "Description"), Enabled = Json.Bool(row, "IsEnabled")
                };
            }
            // Reached only when no row matched, which includes an empty catalog.
            throw new InvalidOperationException("服务器目录中没有电网大亨");
        }

        public async Task<GameReleaseInfo> ResolveGameReleaseAsync(UserSession session, CancellationToken cancellationToken) {
            Dictionary<string, object> data = await SendAsync(HttpMethod.Get, ProductConstants.GameReleasePath, session, null, cancellationToken).ConfigureAwait(false);
            // A missing packageSize stays null rather than 0.
            return new GameReleaseInfo {
                ReleaseId = Json.String(data, "releaseId"), Channel = Json.String(data, "channel"), Version = Json.String(data, "version"),
                UpdateNotes = Json.String(data, "updateNotes"), PackageUrl = Json.String(data, "packageUrl"), PackageSha256 = Json.String(data, "packageSha256"),
                PackageSize = Json.Value(data, "packageSize") == null ? (long?)null : Json.Long(data, "packageSize")
            };
        }

        /// <summary>A page of the revenue wallet's 72-hour ledger; an empty cursor asks for the first page.</summary>
        public async Task<RevenueWalletPage> GetRevenueWalletLedgerAsync(UserSession session, string cursor, long windowEnd, CancellationToken cancellationToken) {
            // Both values go in the query string. A null cursor is sent as empty, and windowEnd is
            // formatted with the invariant culture so its digits stay plain.
            string path = LauncherApi + "revenue-wallet/ledger?cursor=" + Uri.EscapeDataString(cursor ?? string.Empty) + "&windowEnd=" + windowEnd.ToString(CultureInfo.InvariantCulture);
            return RevenueWalletPage.Read(await SendAsync(HttpMethod.Get, path, session, null, cancellationToken).ConfigureAwait(false));
        }

        public Task<Dictionary<string, object>> FeatureRequestAsync(string path, UserSession session, Dictionary<string, object> body, CancellationToken cancellationToken) {
            // A null body is replaced by an empty object, so every such POST carries a JSON body.
            return SendAsync(HttpMethod.Post, path, session, body ?? new Dictionary<string, object>(), cancellationToken);
        }

        /// <summary>
        /// Reads the reply's "items" array and keeps only the elements that Json.Object turns into
        /// a dictionary.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> ItemsAsync(string path, UserSession session, CancellationToken cancellationToken) {
            var result = new List<Dictionary<string, object>>();
            foreach (object item in Json.Array(Json.Value(await SendAsync(HttpMethod.Get, path, session, null, cancellationToken).ConfigureAwait(false), "items"))) {
                var row = Json.Object(item);
                if (row != null) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Parses date text with the invariant culture, takes text without an offset as UTC and
        /// normalizes the result to UTC. Missing or unparseable text gives null.
        /// </summary>
        private static DateTimeOffset? Time(IDictionary<string, object> data, string key) {
            DateTimeOffset value;
            return DateTimeOffset.TryParse(Json.String(data, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value) ? value.ToUniversalTime() : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Reads whole Unix seconds through GameAccessPolicy.TryReadInteger, so a fractional or
        /// string value gives null.
        /// </summary>
        private static DateTimeOffset? UnixTime(IDictionary<string, object> data, string key) {
            long seconds;
            return GameAccessPolicy.TryReadInteger(data, key, out seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Sends JSON and reads a JSON object back; an idempotency key lets the server answer a
        /// repeated order with the first one. A refusal becomes ApiException with the
        /// server's message and code, a time-out ApiTimeoutException and a failed connection
        /// ApiConnectionException.
        /// </summary>
        internal async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, UserSession session, object body, CancellationToken cancellationToken, string idempotencyKey = null) {
            // The address is Root followed by path, so path must begin with '/' and may carry its
            // own query string.
            using (var request = new HttpRequestMessage(method, Root + path)) {
                // A session without a token still sends an empty bearer value.
                if (session != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken ?? string.Empty);
                if (!string.IsNullOrEmpty(idempotencyKey)) request.Headers.Add("Idempotency-Key", idempotencyKey);
                // A null body sends no content. Any other body is serialized to UTF-8 JSON.
                if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try {
                    response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                } catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested) {
                    throw new ApiTimeoutException("连接服务器超时，请稍后重试", Http.Timeout, ex);
                } catch (HttpRequestException ex) {
                    // Network-level failures, such as a failed name lookup or a refused
                    // connection, become ApiConnectionException.
                    throw new ApiConnectionException("无法连接服务器，请检查网络连接后重试", ex);
                }
                using (response) {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> data = null;
                    // A body that is not JSON leaves data null instead of throwing, so an error
                    // status still produces an ApiException.
                    try { data = Json.Object(Json.Deserialize(text)); } catch { }
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode) {
                        string message = Json.String(data, "message");
                        // Without a server message, a generic message containing the HTTP status
                        // is used.
                        var refusal = new ApiException(message.Length == 0 ? "服务器拒绝了请求（HTTP " + status + "）" : message, status, Json.String(data, "code"));
                        // A refused launch grant names the page where the game can be bought.
                        refusal.Data["purchaseUrl"] = Json.String(data, "purchaseUrl");
                        throw refusal;
                    }
                    // A success status whose body is not a JSON object is still a failure. It
                    // keeps the status and uses the code invalid_response.
                    if (data == null) throw new ApiException("服务器返回的数据格式无效", status, "invalid_response");
                    return data;
                }
            }
        }

        /// <summary>
        /// Hashes the Windows MachineGuid and falls back to the machine name when the registry read
        /// fails or comes back blank. The result is 64 lowercase hex characters.
        /// </summary>
        private static string ComputeDeviceId() {
            string machine = null;
            try { machine = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)); }
            catch { }
            if (string.IsNullOrWhiteSpace(machine)) machine = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Disposes the shared HttpClient, after which this instance cannot send requests.
        /// </summary>
        public void Dispose() {
            Http.Dispose();
        }
    }
}
