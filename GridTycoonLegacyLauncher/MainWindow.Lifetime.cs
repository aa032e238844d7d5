/*
 * Declares the window's shared state and wires up its lifetime. The constructor connects the
 * timers, the node editor server events and the Loaded and Closed handlers. Closed tears
 * everything down in an order that lets the final usage reports reach the reporter before the
 * reporter, the cancellation source and the API client are disposed. The generation counters and
 * _busy declared here are what the other parts compare after each await to decide whether a result
 * still applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GridTycoonLegacy.Core;
using Microsoft.Win32;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow : Window
    {
        private bool _commerceBusy;
        private bool _quizClaimBusy;
        private bool _quizIncomeRetryNeeded;
        private KnowledgeChallengeWindow _challengeWindow;
        private RevenueWalletWindow _revenueWalletWindow;
        private bool _complaintRankingsBusy;
        private readonly UsageReporter _usageReporter;
        private CancellationTokenSource _hardwareReportSession;
        private UserSession _session;
        private int _sessionGeneration;
        private GameCatalogEntry _game;
        private PlayerData _player;
        private FullLauncherRelease _fullLauncherRelease;
        private SavedSettings _saved;
        private int _rankingGeneration;
        private bool _busy;
        private Process _gameProcess;
        private Stopwatch _launcherUsageTimer;
        private Stopwatch _gameUsageTimer;
        private string _launcherUsageSessionId;
        private string _gameUsageSessionId;
        private string _gameUsageVersion;

        public MainWindow()
        {
            InitializeComponent();
            // Field initializers such as _api run before this constructor body, so the reporter
            // can take the client. It reads the session through a delegate, so it always sees the
            // current login.
            _usageReporter = new UsageReporter(
                _api,
                () => _session,
                CurrentLauncherVersion);
            _usageHeartbeat.Interval = TimeSpan.FromMinutes(5);
            _usageHeartbeat.Tick += UsageHeartbeat_Tick;
            _nodeEditorAccessRefresh.Interval = TimeSpan.FromSeconds(50);
            _nodeEditorAccessRefresh.Tick += NodeEditorAccessRefresh_Tick;
            _nodeEditorServer.AccessExpired += NodeEditorServer_AccessExpired;
            _nodeEditorServer.OfflineQueueChanged += NodeEditorServer_OfflineQueueChanged;
            _nodeEditorServer.RemoteSessionRefreshRequested +=
                NodeEditorServer_RemoteSessionRefreshRequested;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
            LauncherVersionText.Text = "启动器 " + CurrentLauncherVersion;
            LocalGameVersionText.Text = VersionUtil.ReadLocalGameVersion();
            LatestGameVersionText.Text = "读取中";
            InitializeCommerceFeatures();
            InitializeComplaintRankings();
        }

        /// <summary>
        /// Passed, together with the node editor root folder, to the local bridge server's Start.
        /// </summary>
        private const string TrustedNodeEditorManifestSha256 =
            "c18a8352b1a59330071b586697091785062cbea7d3650a2f9351dc0402aae280";
        private readonly ApiClient _api = new ApiClient();
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly object _usageStateSync = new object();
        private readonly object _hardwareReportSync = new object();
        private readonly DispatcherTimer _usageHeartbeat = new DispatcherTimer();
        private readonly DispatcherTimer _nodeEditorAccessRefresh =
            new DispatcherTimer();
        private readonly NodeEditorLocalServer _nodeEditorServer =
            new NodeEditorLocalServer();
        private List<VersionRecord> _versions = new List<VersionRecord>();
        /// <summary>
        /// Keys compare case-insensitively, so "Debt" and "debt" use the same cache entry.
        /// </summary>
        private readonly Dictionary<string, List<LeaderboardEntry>> _rankings =
            new Dictionary<string, List<LeaderboardEntry>>(StringComparer.OrdinalIgnoreCase);
        private string _rankingMetric = "balance";

        /// <summary>
        /// Formats the version as Major.Minor.Build; a missing build number (-1) is shown as 0, so
        /// assembly version 1.2 gives "1.2.0".
        /// </summary>
        private static string CurrentLauncherVersion
        {
            get
            {
                Version version = System.Reflection.Assembly
                    .GetExecutingAssembly().GetName().Version;
                return version.Major + "." + version.Minor + "." +
                       Math.Max(0, version.Build);
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Timers and the node editor server stop first. The game and launcher usage sessions
            // are then closed so their end reports reach the reporter before it is disposed.
            // _lifetime is cancelled before the API client is disposed, so requests still waiting
            // on that token end by cancellation.
            _complaintRefreshTimer.Stop();
            _quizIncomeRetryTimer.Stop();
            _nodeEditorAccessRefresh.Stop();
            _nodeEditorServer.Dispose();
            CancelDeferredHardwareReport();
            FinishGameUsageSession(null, false);
            FinishLauncherUsageSession();
            _usageReporter.Dispose();
            _lifetime.Cancel();
            _lifetime.Dispose();
            _api.Dispose();
        }
    }
}
