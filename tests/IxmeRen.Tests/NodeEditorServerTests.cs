/*
 * Drives NodeEditorLocalServer the way the launcher does, against an editor folder written by the
 * constructor. That folder holds two files and a manifest listing their SHA-256 hashes, and Start
 * receives the manifest's own hash. Start thus ties the served files to a known manifest. A
 * browser gets in with a one-time ticket and then keeps its access through a cookie. The game
 * reaches the bridge with a separate ticket. Commands that the editor posts wait in a per-user
 * queue file until the game takes and acknowledges them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>NodeEditorLocalServer as the launcher drives it, with an editor folder made here.</summary>
    public class NodeEditorServerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own editor folder.
        /// </summary>
        private readonly string _root = TestSupport.NewFolder();
        private readonly string _manifestSha;

        public NodeEditorServerTests()
        {
            TestSupport.Prepare();
            File.WriteAllText(Path.Combine(_root, "index.html"), "<h1>节点编辑器</h1>");
            File.WriteAllText(Path.Combine(_root, "app.js"), "start();");
            // The manifest maps each file name to its hash. Changing a file afterwards, or
            // swapping the manifest, breaks the chain that Start checks.
            File.WriteAllText(Path.Combine(_root, "manifest.json"), Json.Serialize(new Dictionary<string, object>
            {
                { "files", new Dictionary<string, object> { { "index.html", PackageService.ComputeSha256(Path.Combine(_root, "index.html")) }, { "app.js", PackageService.ComputeSha256(Path.Combine(_root, "app.js")) } } }
            }));
            _manifestSha = PackageService.ComputeSha256(Path.Combine(_root, "manifest.json"));
        }

        /// <summary>
        /// Builds an access info that passes every check: enabled, allowed, with "full" both
        /// offered and matched. Its session ends after lifetime.
        /// </summary>
        private static NodeEditorAccessInfo Access(TimeSpan lifetime)
        {
            var access = new NodeEditorAccessInfo { Enabled = true, Allowed = true, Grant = "full", SessionExpiresAtUtc = DateTimeOffset.UtcNow + lifetime };
            access.Modes.Add("full");
            access.MatchedModes.Add("full");
            return access;
        }

        private NodeEditorLocalServer Started(string userId, NodeEditorAccessInfo access)
        {
            var server = new NodeEditorLocalServer();
            string error;
            // On failure Start reports why through error, which becomes the assertion message.
            Assert.True(server.Start(_root, _manifestSha, userId, access, out error), error);
            return server;
        }

        /// <summary>A browser with its cookies: opens the editor with the server's one-time ticket.</summary>
        private static HttpClient OpenedEditor(NodeEditorLocalServer server)
        {
            // The cookie container keeps whatever the server sets when the editor page opens;
            // later requests rely on it once the ticket is spent.
            var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            // A fresh ticket is needed before every opening, because opening spends it.
            Assert.True(server.RenewEditorTicket());
            Assert.Equal(HttpStatusCode.OK, browser.GetAsync(server.EditorUrl).Result.StatusCode);
            return browser;
        }

        [Fact]
        public async Task OpeningTheEditorSpendsItsTicket()
        {
            using (NodeEditorLocalServer server = Started("7001", Access(TimeSpan.FromMinutes(10))))
            using (var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
            {
                Assert.True(server.RenewEditorTicket());
                string editor = server.EditorUrl;
                // HTTP.sys lets a user without administrator rights listen on localhost, not on an IP address.
                Assert.Equal("localhost", new Uri(editor).Host);
                HttpResponseMessage page = await browser.GetAsync(editor);
                Assert.Equal("<h1>节点编辑器</h1>", await page.Content.ReadAsStringAsync());
                // The same ticket URL is refused the second time, because the first GET spent it.
                Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync(editor)).StatusCode);
                // After the ticket is spent, the browser still reaches other files through its
                // cookie.
                Assert.Equal("start();", await browser.GetStringAsync(new Uri(new Uri(editor), "/app.js")));
                // A client without that cookie is refused even for a plain file.
                using (var stranger = new HttpClient())
                    Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync(new Uri(new Uri(editor), "/app.js"))).StatusCode);
            }
        }

        [Fact]
        public async Task EditorCommandsWaitOfflineUntilTheGameTakesAndConfirmsThem()
        {
            // The queue is kept in a file named after the user id. An old file is deleted first so
            // that earlier runs do not inflate the count.
            string queue = Path.Combine(Paths.NodeEditorDataRoot, "offline-queue-7002.json");
            if (File.Exists(queue)) File.Delete(queue);
            int signals = 0;
            using (NodeEditorLocalServer server = Started("7002", Access(TimeSpan.FromMinutes(10))))
            using (HttpClient browser = OpenedEditor(server))
            {
                server.OfflineQueueChanged += (s, e) => Interlocked.Increment(ref signals);
                // The editor's API lives on the same scheme, host and port as the bridge URL.
                string origin = new Uri(server.BridgeUrl).GetLeftPart(UriPartial.Authority);
                // No game has taken the command, so it waits in the queue. This raises the count
                // to 1 and fires OfflineQueueChanged once.
                await browser.PostAsync(origin + "/api/commands", new StringContent("{\"op\":\"addNode\",\"node\":\"T1\"}", Encoding.UTF8, "application/json"));
                Assert.Equal(1, server.PendingOfflineCommandCount);
                Assert.Equal(1, signals);

                Assert.True(server.RenewGameTicket());
                using (var game = new HttpClient())
                {
                    // A wrong ticket in the query string is refused. The right ticket is then sent
                    // in the X-Bridge-Ticket header.
                    Assert.Equal(HttpStatusCode.Forbidden, (await game.GetAsync(server.BridgeUrl + "commands?ticket=wrong")).StatusCode);
                    game.DefaultRequestHeaders.Add("X-Bridge-Ticket", server.GameTicket);
                    // Taking commands returns an "items" array, and each item carries an id and
                    // the original command object.
                    var taken = Json.Object(Assert.Single(Json.Array(Json.Value(Json.Object(Json.Deserialize(await game.GetStringAsync(server.BridgeUrl + "commands"))), "items"))));
                    Assert.Equal("addNode", Json.String(Json.Object(Json.Value(taken, "command")), "op"));
                    // Acknowledging by id removes the command. The count falls to 0 and the change
                    // event fires a second time.
                    Assert.Equal(HttpStatusCode.OK, (await game.PostAsync(server.BridgeUrl + "commands/" + Json.String(taken, "id") + "/ack", new StringContent(""))).StatusCode);
                }
                Assert.Equal(0, server.PendingOfflineCommandCount);
                Assert.Equal(2, signals);

                await browser.PostAsync(origin + "/api/commands", new StringContent("{\"op\":\"removeNode\"}", Encoding.UTF8, "application/json"));
                // Stop clears GameTicket to an empty string. The unacknowledged "removeNode"
                // command stays in the queue file.
                server.Stop();
                Assert.Equal("", server.GameTicket);
            }
            // A new server for the same user reloads the queue from disk, so the command posted
            // before Stop is still pending.
            using (NodeEditorLocalServer again = Started("7002", Access(TimeSpan.FromMinutes(10))))
                Assert.Equal(1, again.PendingOfflineCommandCount);
        }

        [Fact]
        public void StartRefusesAnUntrustedManifestAChangedFileOrMissingAccess()
        {
            var server = new NodeEditorLocalServer();
            string error;
            // A hash that is not the manifest's is refused with a non-empty error. The same server
            // object is then reused for the next attempts.
            Assert.False(server.Start(_root, new string('0', 64), "7003", Access(TimeSpan.FromMinutes(10)), out error));
            Assert.NotEmpty(error);
            NodeEditorAccessInfo unauthorised = Access(TimeSpan.FromMinutes(10));
            unauthorised.Allowed = false;
            Assert.False(server.Start(_root, _manifestSha, "7003", unauthorised, out error));
            // Appending to app.js changes its hash, so the trusted manifest no longer matches even
            // with valid access.
            File.AppendAllText(Path.Combine(_root, "app.js"), "steal();");
            Assert.False(server.Start(_root, _manifestSha, "7003", Access(TimeSpan.FromMinutes(10)), out error));
            // None of the refused starts leaves the server running.
            Assert.False(server.IsRunning);
        }

        [Fact]
        public async Task SessionUpdatesExpiryAndRemoteRefresh()
        {
            // The local session lasts two seconds and the remote session thirty, so the expiry and
            // refresh events can be watched within a few seconds.
            NodeEditorAccessInfo access = Access(TimeSpan.FromSeconds(2));
            access.RemoteBridgeUrl = new Uri("https://bridge.test/session");
            access.RemoteSessionTicket = "remote-ticket";
            access.RemoteSessionExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(30);
            using (NodeEditorLocalServer server = Started("7004", access))
            using (HttpClient browser = OpenedEditor(server))
            {
                int expired = 0, refresh = 0;
                server.AccessExpired += (s, e) => Interlocked.Increment(ref expired);
                server.RemoteSessionRefreshRequested += (s, e) => Interlocked.Increment(ref refresh);
                string origin = new Uri(server.BridgeUrl).GetLeftPart(UriPartial.Authority);
                // The editor can read the remote session ticket from /api/session.
                Assert.Equal("remote-ticket", Json.String(Json.Object(Json.Deserialize(await browser.GetStringAsync(origin + "/api/session"))), "remoteSessionTicket"));

                string error;
                // An update for a different user id is refused, as is access with no matched mode.
                Assert.False(server.UpdateSession("7005", Access(TimeSpan.FromMinutes(10)), out error));
                NodeEditorAccessInfo unauthorised = Access(TimeSpan.FromMinutes(10));
                unauthorised.MatchedModes.Clear();
                Assert.False(server.UpdateSession("7004", unauthorised, out error));

                // Refresh is requested within five seconds, well before the remote session's
                // thirty-second expiry.
                Assert.True(TestSupport.WaitFor(() => refresh == 1, 5000));
                Assert.True(TestSupport.WaitFor(() => expired == 1, 5000));
                // After AccessExpired, the editor API refuses the browser and no new editor ticket
                // can be issued.
                Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync(origin + "/api/session")).StatusCode);
                Assert.False(server.RenewEditorTicket());

                // A valid update for the same user restores access, and tickets can be issued
                // again.
                Assert.True(server.UpdateSession("7004", Access(TimeSpan.FromMinutes(10)), out error), error);
                Assert.True(server.RenewEditorTicket());
            }
        }
    }
}
