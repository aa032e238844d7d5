/*
 * Queues player usage events in a list that is mirrored to a local file, and sends them one at a
 * time on a background task. Report builds an event from the current session, appends it under the
 * lock and saves the queue, then calls TryDispatch. TryDispatch starts at most one
 * DispatchLoopAsync at a time and records any later request, so the loop runs again when it ends.
 * The loop removes an event once the API accepts it or rejects it permanently. On other failures
 * it raises the event's attempt count and arms a one-shot timer that calls TryDispatch later. The
 * file also holds a dotted version comparer, Markdown kind enums and fixed product constants.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core
{
    /// <summary>
    /// 逐条上报播放器使用事件。
    ///
    /// 记录入队马上返回，网络发送在后台线程进行；失败后按照有上限的指数退避重试。
    /// </summary>
    public sealed class UsageReporter : IDisposable
    {
        private readonly ApiClient _api;
        private readonly Func<UserSession> _sessionProvider;
        private readonly string _launcherVersion;
        /// <summary>
        /// Guards _pending and the three flags below; every read or write of them, including
        /// PersistSafely, happens inside this lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Created disabled (due time -1) and only ever armed as a one-shot by ScheduleRetry, so at
        /// most one retry is pending; re-arming replaces the earlier due time.
        /// </summary>
        private readonly Timer _retryTimer;

        /// <summary>
        /// Starts from the saved queue file, so events left unsent by an earlier run are retried.
        /// </summary>
        private System.Collections.Generic.List<UsageEvent> _pending;
        private bool _dispatching;
        /// <summary>
        /// Set when TryDispatch is called while a loop is already running; the loop's finally block
        /// reads it to run once more, so no request is lost.
        /// </summary>
        private bool _dispatchRequested;
        private bool _disposed;

        public UsageReporter(ApiClient api, Func<UserSession> sessionProvider, string launcherVersion)
        {
            if (api == null) { throw new ArgumentNullException("api"); }
            if (sessionProvider == null) { throw new ArgumentNullException("sessionProvider"); }
            _api = api;
            _sessionProvider = sessionProvider;
            _launcherVersion = launcherVersion ?? string.Empty;
            // Loading happens before the timer exists, so nothing can dispatch until the
            // constructor finishes.
            _pending = UsageEventQueue.Load(Paths.UsageEventsFile);
            _retryTimer = new Timer(callback: delegate(object state) { TryDispatch(); }, state: null, dueTime: -1, period: -1);
        }

        public void Report(
            string appKind,
            string appIdentifier,
            string category,
            string displayName,
            string appVersion,
            string usageSessionId,
            string eventType,
            long durationSeconds,
            DateTime? eventTimeUtc = null)
        {
            var session = CurrentSession();
            // Events without a signed-in user or a usage session id are dropped silently; nothing
            // is stored for later.
            if (session == null || session.UserId <= 0 || string.IsNullOrWhiteSpace(usageSessionId))
            {
                return;
            }
            var entry = new UsageEvent
            {
                UserId = session.UserId,
                AppKind = appKind ?? string.Empty,
                AppIdentifier = appIdentifier ?? string.Empty,
                Category = category ?? string.Empty,
                DisplayName = displayName ?? string.Empty,
                AppVersion = appVersion ?? string.Empty,
                LauncherVersion = _launcherVersion,
                UsageSessionId = usageSessionId,
                EventType = eventType ?? string.Empty,
                DurationSeconds = Math.Max(0, durationSeconds),
                EventTime = (eventTimeUtc ?? DateTime.UtcNow).ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };
            lock (_sync)
            {
                if (_disposed) { return; }
                // A null result from Enqueue means the event was not stored, so there is no save
                // and no dispatch.
                if (UsageEventQueue.Enqueue(_pending, entry, UsageEventQueue.MaximumEvents) == null) { return; }
                PersistSafely();
            }
            // Called outside the lock so the background task is not started while _sync is held.
            TryDispatch();
        }

        public void TryDispatch()
        {
            lock (_sync)
            {
                if (_disposed) { return; }
                _dispatchRequested = true;
                // A loop is already running; the request flag set above makes it go round again
                // after it finishes.
                if (_dispatching) { return; }
                _dispatching = true;
                _dispatchRequested = false;
            }
            Task.Run(new Func<Task>(DispatchLoopAsync));
        }

        private async Task DispatchLoopAsync()
        {
            try
            {
                while (true)
                {
                    var session = CurrentSession();
                    // A missing token stops the loop without scheduling a retry; the events wait
                    // for the next Report or TryDispatch.
                    if (session == null || session.UserId <= 0 || string.IsNullOrWhiteSpace(session.SessionToken))
                    {
                        return;
                    }
                    UsageEvent next;
                    lock (_sync)
                    {
                        if (_disposed) { return; }
                        // Only events belonging to the current user are sent; other users' events
                        // stay in the queue untouched.
                        next = UsageEventQueue.FirstForUser(_pending, session.UserId);
                    }
                    if (next == null) { return; }
                    try
                    {
                        // Each send gets its own 20 second limit; a cancellation lands in the
                        // general catch and counts as a failed attempt.
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                        {
                            await _api.ReportUsageEventAsync(session, next, timeout.Token).ConfigureAwait(false);
                        }
                        lock (_sync)
                        {
                            UsageEventQueue.Remove(_pending, next.QueueId);
                            PersistSafely();
                        }
                    }
                    catch (ApiException failure)
                    {
                        // Rejections with status 400, 404, 410 or 422 drop the event and move
                        // straight on to the next one.
                        if (IsPermanentFailure(failure.StatusCode))
                        {
                            lock (_sync)
                            {
                                UsageEventQueue.Remove(_pending, next.QueueId);
                                PersistSafely();
                            }
                            continue;
                        }
                        if (failure.StatusCode == 401 || failure.StatusCode == 403)
                        {
                            // 登录已失效：保留事件，等待用户下次成功登录后再上报。
                            return;
                        }
                        // Any other API failure keeps the event, records one more attempt and
                        // waits for the timer instead of looping.
                        ScheduleRetry(IncrementAttempts(next.QueueId));
                        return;
                    }
                    catch
                    {
                        ScheduleRetry(IncrementAttempts(next.QueueId));
                        return;
                    }
                }
            }
            finally
            {
                bool repeat;
                lock (_sync)
                {
                    _dispatching = false;
                    // A request made during this run, including one from the retry timer, is
                    // honoured unless the reporter is disposed.
                    repeat = !_disposed && _dispatchRequested;
                    _dispatchRequested = false;
                }
                if (repeat) { TryDispatch(); }
            }
        }

        private int IncrementAttempts(string queueId)
        {
            lock (_sync)
            {
                int attempts = UsageEventQueue.IncrementAttempts(_pending, queueId);
                PersistSafely();
                return attempts;
            }
        }

        private void ScheduleRetry(int attempts)
        {
            // The attempt count is held to 1..8 before shifting. Attempt 1 gives 2*5000 = 10 s,
            // attempt 3 gives 8*5000 = 40 s, and attempt 8 gives 1,280,000 ms, which is capped to
            // 900,000 ms (15 minutes).
            int boundedAttempts = Math.Max(1, Math.Min(8, attempts));
            int delayMilliseconds = Math.Min(900000, (1 << boundedAttempts) * 5000);
            lock (_sync)
            {
                if (!_disposed) { _retryTimer.Change(delayMilliseconds, Timeout.Infinite); }
            }
        }

        private UserSession CurrentSession()
        {
            // An exception from the provider counts as no session, so Report drops the event and
            // the loop stops.
            try { return _sessionProvider(); }
            catch { return null; }
        }

        private void PersistSafely()
        {
            // Callers hold _sync, so the list is not changed while it is written out. A failed
            // write leaves the in-memory queue as it is.
            try { UsageEventQueue.Save(Paths.UsageEventsFile, _pending); }
            catch { /* 队列文件写失败不阻断当前播放器交互。 */ }
        }

        private static bool IsPermanentFailure(int statusCode)
        {
            return statusCode == 400 || statusCode == 404 || statusCode == 410 || statusCode == 422;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) { return; }
                _disposed = true;
                // The final save happens under the lock; the timer is disposed afterwards, outside
                // it.
                PersistSafely();
            }
            _retryTimer.Dispose();
        }
    }
    public static class VersionUtil
    {
        /// <summary>
        /// Compares dotted numeric versions part by part, treating missing parts as 0. For example,
        /// "v1.10" against "1.9" gives [1,10] against [1,9], so the result is positive, while "1.2"
        /// and "1.2.0" compare equal.
        /// </summary>
        public static int Compare(string left, string right)
        {
            int[] a = Parts(left);
            int[] b = Parts(right);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int av = i < a.Length ? a[i] : 0;
                int bv = i < b.Length ? b[i] : 0;
                if (av != bv) { return av.CompareTo(bv); }
            }
            return 0;
        }

        private static int[] Parts(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return new[] { 0 }; }
            // Each part keeps only its leading digits, so "2beta" becomes 2, and a part with no
            // leading digits, or too many to fit an int, becomes 0. Null or blank input yields a
            // single 0.
            return value.Trim().TrimStart('v', 'V').Split('.').Select(delegate(string part)
            {
                int number;
                return int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out number) ? number : 0;
            }).ToArray();
        }

        public static string ReadLocalGameVersion()
        {
            // Returns fixed texts instead of a version when the file is absent or cannot be read,
            // so callers comparing with VersionUtil.Compare get parts of 0.
            if (!System.IO.File.Exists(Paths.GameVersionFile)) { return "未安装"; }
            try { return System.IO.File.ReadAllText(Paths.GameVersionFile).Trim(); }
            catch { return "未知"; }
        }
    }
    public enum MarkdownBlockKind
    {
        Paragraph,
        Heading1,
        Heading2,
        Heading3,
        Quote,
        Bullet,
        Numbered,
        Rule,
        Blank,
        /// <summary>
        /// Ordered and BlankLine are extra names for the same values as Numbered and Blank, so they
        /// compare equal.
        /// </summary>
        Ordered = Numbered,
        BlankLine = Blank
    }

    public enum MarkdownInlineKind
    {
        Text,
        Strong,
        Code,
        Link,
        /// <summary>
        /// Bold is another name for Strong and carries the same value.
        /// </summary>
        Bold = Strong
    }
    /// <summary>
    /// Fixed file names, endpoint paths and page addresses used by the launcher. These are
    /// compile-time consts, so their values are copied into every assembly that uses them when it
    /// is built.
    /// </summary>
    public static class ProductConstants
    {
        public const string LauncherExecutableName = "IxmeRen.exe";
        public const string LauncherClientExecutableName = "IxmeRen.Client.exe";
        public const string UpdaterExecutableName = "IxmeRenUpdater.exe";
        public const string GameDirectoryName = "PowerGridTycoon";
        public const string GameExecutableName = "PowerGridTycoon.exe";
        public const string GamePackageFileName = "PowerGridTycoon.zip";
        public const string GameVersionFileName = "PowerGridTycoon_versions.dll";
        public const string GameContentRootName = "PowerGridTycoonData";
        public const string ApiRoot = "https://launcher-hub.example";
        public const string ApiToken = "YOUR_API_TOKEN";
        public const string LoginPath = "/wp-json/hub/api/user_login";
        public const string ValidatePath = "/wp-json/hub/api/launcher_session_validate";
        public const string LogoutPath = "/wp-json/hub/api/launcher_logout";
        public const string UsageEventsPath = "/wp-json/ixmeren/v2/usage/events";
        public const string CatalogPath = "/wp-json/hub/api/ReadALLContentsTable";
        public const string OfficialDataPath = "/wp-json/hub/api/Get_FficialData";
        public const string PlayerDataPath = "/wp-json/simsub/v1/launcher/account-summary";
        public const string GridClaimPath = "/wp-json/simsub/v1/launcher/quiz-income/claim";
        public const string GameLaunchGrantPath = "/wp-json/simsub/v1/license/launch-grant";
        public const string GameReleasePath = "/wp-json/simsub/v1/launcher/game-release";
        public const string NodeEditorAccessPath = "/wp-json/simsub/v1/node-editor/access";
        public const string GamePurchaseUrl = "https://launcher-hub.example/simsubstation-account/?tab=purchase";
        public const string GameProductId = "grid-tycoon";
        public const string GameEditionId = "consumer";

        public const string VersionsPath = "/wp-json/simsub/v1/versions";
        public const string LauncherManifestUrl = "https://launcher-hub.example/ixmeren/Legacy/legacy-launcher-release.json";
        public const string OfficialWebsiteUrl = "https://launcher-hub.example/simsubstation/";
        public const string FeedbackWebsiteUrl = "https://launcher-hub.example/simsubstation-feedback/";
        public const string GameEnglishName = "PowerGridTycoon";
        public const string GameChineseName = "电网大亨";
    }
}
