using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core {
    public sealed class LoginConflictException : Exception {
        public LoginConflictException(string message) : base(message) { }
    }

    public sealed class ApiException : Exception {
        public int StatusCode { get; private set; }
        public string ApiCode { get; private set; }
        public ApiException(string message, int statusCode, string apiCode) : base(message) { StatusCode = statusCode; ApiCode = apiCode; }
    }

    public sealed class ApiTimeoutException : TimeoutException {
        public TimeSpan RequestTimeout { get; private set; }
        public ApiTimeoutException(string message, TimeSpan requestTimeout, Exception innerException) : base(message, innerException) { RequestTimeout = requestTimeout; }
    }

    public sealed class ApiConnectionException : Exception {
        public ApiConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }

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
        private static readonly Lazy<string> Device = new Lazy<string>(ComputeDeviceId);

        public HttpClient Http { get; private set; }

        public ApiClient() {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        internal static string Root {
            get {
                string root = Environment.GetEnvironmentVariable("IXMEREN_API_ROOT");
                return (string.IsNullOrWhiteSpace(root) ? ProductConstants.ApiRoot : root.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// A SHA-256 of the machine id, so the server can tell devices apart without learning the id.
        /// </summary>
        internal static string DeviceId { get { return Device.Value; } }

        public async Task<UserSession> LoginAsync(string username, string password, bool remember, bool forceTakeover, string launcherVersion, CancellationToken cancellationToken) {
            Dictionary<string, object> data;
            try {
                data = await SendAsync(HttpMethod.Post, ProductConstants.LoginPath, null, new Dictionary<string, object> {
                    { "username", username ?? string.Empty }, { "password", password ?? string.Empty }, { "remember", remember },
                    { "force_takeover", forceTakeover }, { "launcher_version", launcherVersion ?? string.Empty }, { "device_id", DeviceId }
                }, cancellationToken).ConfigureAwait(false);
            } catch (ApiException ex) when (ex.ApiCode == "login_conflict") {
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
            if (session.UserId <= 0 || session.SessionToken.Length == 0) throw new ApiException("登录响应缺少账号或会话信息", 200, "invalid_response");
            foreach (object id in Json.Array(Json.Value(data, "paid_application_ids"))) session.PaidApplicationIds.Add(Convert.ToString(id));
            return session;
        }

        /// <summary>
        /// False when the server no longer accepts the session. With reportHardware, the hardware
        /// payload goes along once it has been collected, and a confirmed report sets
        /// HardwareReportComplete.
        /// </summary>
        public async Task<bool> ValidateSessionAsync(UserSession session, bool reportHardware, string launcherVersion, CancellationToken cancellationToken) {
            if (session == null || string.IsNullOrWhiteSpace(session.SessionToken)) return false;
            var body = new Dictionary<string, object> { { "launcher_version", launcherVersion ?? string.Empty }, { "device_id", DeviceId } };
            HardwarePayloadResult hardware = reportHardware ? HardwareProfileCollector.Current(launcherVersion) : null;
            if (hardware != null && hardware.Collected) body["hardware"] = hardware.Payload;
            Dictionary<string, object> data;
            try {
                data = await SendAsync(HttpMethod.Post, ProductConstants.ValidatePath, session, body, cancellationToken).ConfigureAwait(false);
            } catch (ApiException ex) when (ex.StatusCode == 401 || ex.StatusCode == 403) {
                return false;
            }
            if (!Json.Bool(data, "valid")) return false;
            if (body.ContainsKey("hardware") && Json.Bool(data, "hardware_recorded")) session.HardwareReportComplete = true;
            return true;
        }

        public async Task LogoutAsync(UserSession session, CancellationToken cancellationToken) {
            if (session == null || string.IsNullOrWhiteSpace(session.SessionToken)) return;
            await SendAsync(HttpMethod.Post, ProductConstants.LogoutPath, session, new Dictionary<string, object> { { "device_id", DeviceId } }, cancellationToken).ConfigureAwait(false);
        }

        public async Task ReportUsageEventAsync(UserSession session, UsageEvent item, CancellationToken cancellationToken) {
            await SendAsync(HttpMethod.Post, ProductConstants.UsageEventsPath, session, UsageEventQueue.RequestPayload(item, session.SessionToken, DeviceId), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends JSON and reads a JSON object back. A refusal becomes ApiException with the
        /// server's message and code, a time-out ApiTimeoutException and a failed connection
        /// ApiConnectionException.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, UserSession session, object body, CancellationToken cancellationToken) {
            using (var request = new HttpRequestMessage(method, Root + path)) {
                if (session != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken ?? string.Empty);
                if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try {
                    response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                } catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested) {
                    throw new ApiTimeoutException("连接服务器超时，请稍后重试", Http.Timeout, ex);
                } catch (HttpRequestException ex) {
                    throw new ApiConnectionException("无法连接服务器，请检查网络连接后重试", ex);
                }
                using (response) {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> data = null;
                    try { data = Json.Object(Json.Deserialize(text)); } catch { }
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode) {
                        string message = Json.String(data, "message");
                        throw new ApiException(message.Length == 0 ? "服务器拒绝了请求（HTTP " + status + "）" : message, status, Json.String(data, "code"));
                    }
                    if (data == null) throw new ApiException("服务器返回的数据格式无效", status, "invalid_response");
                    return data;
                }
            }
        }

        private static string ComputeDeviceId() {
            string machine = null;
            try { machine = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)); }
            catch { }
            if (string.IsNullOrWhiteSpace(machine)) machine = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", string.Empty).ToLowerInvariant();
        }

        public void Dispose() {
            Http.Dispose();
        }
    }
}
