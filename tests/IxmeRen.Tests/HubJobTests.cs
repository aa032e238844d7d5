/*
 * Covers sign-in, session validation, saved settings, logout and usage reporting through ApiClient
 * against the test hub. The constructor resets the hub, so session counts and stored events start
 * from known values in each test. The sign-in test goes from a wrong password, through a conflict
 * with another device, to a takeover login, and then validates, saves, reloads and logs out. The
 * usage test lets a UsageReporter send two events from its on-disk queue and checks that the hub
 * stored only the second one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>The sign-in and usage jobs, through ApiClient against the hub stand-in.</summary>
    public class HubJobTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        public HubJobTests() { TestSupport.Prepare(); TestSupport.HubPost("/stand-in/reset", "{}"); }

        [Fact]
        public async Task SignInTakesOverValidatesWithHardwareRemembersAndLogsOut()
        {
            using (var api = new ApiClient())
            {
                // A wrong password gives an ApiException with status 403.
                var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("gridplayer", "wrong", true, false, "1.0.0", None));
                Assert.Equal(403, wrong.StatusCode);
                // A login posted straight to the hub from another device makes the next
                // LoginAsync, with its fourth argument false, throw LoginConflictException.
                TestSupport.HubPost(ProductConstants.LoginPath, "{\"username\":\"gridplayer\",\"password\":\"correct-horse\",\"device_id\":\"another-device\",\"force_takeover\":true}");
                await Assert.ThrowsAsync<LoginConflictException>(() => api.LoginAsync("gridplayer", "correct-horse", true, false, "1.0.0", None));

                // With the fourth argument true the login succeeds and leaves the account with
                // exactly one session.
                UserSession session = await api.LoginAsync("gridplayer", "correct-horse", true, true, "1.0.0", None);
                Assert.Equal(1001, session.UserId);
                Assert.Equal("Ann Lee", session.DisplayName);
                Assert.Equal(1L, Json.Long(TestSupport.HubAccount("gridplayer"), "sessions"));

                int reports = Json.Array(Json.Value(TestSupport.HubAccount("gridplayer"), "hardwareReports")).Count;
                // Waiting for hardware collection lets the validation carry a complete report,
                // which the hub records as one more entry.
                await HardwareProfileCollector.WaitForCollectionAsync(None);
                Assert.True(await api.ValidateSessionAsync(session, true, "1.0.0", None));
                Assert.True(session.HardwareReportComplete);
                Assert.Equal(reports + 1, Json.Array(Json.Value(TestSupport.HubAccount("gridplayer"), "hardwareReports")).Count);

                // Remembered settings keep the password and the session. Reloading must give back
                // the same token and display name, and the reloaded session still validates.
                SettingsStore.Save(new SavedSettings { RememberLogin = true, Username = "gridplayer", Password = "correct-horse", Session = session });
                SavedSettings saved = SettingsStore.Load();
                Assert.True(saved.RememberLogin);
                Assert.Equal("correct-horse", saved.Password);
                Assert.Equal(session.SessionToken, saved.Session.SessionToken);
                Assert.Equal("Ann Lee", saved.Session.DisplayName);
                Assert.True(await api.ValidateSessionAsync(saved.Session, false, "1.0.0", None));

                // After logout the saved session no longer validates, and saving with
                // RememberLogin off removes the settings file.
                await api.LogoutAsync(session, None);
                Assert.False(await api.ValidateSessionAsync(saved.Session, false, "1.0.0", None));
                SettingsStore.Save(new SavedSettings { RememberLogin = false });
                Assert.False(File.Exists(Paths.SettingsFile));
            }
        }

        [Fact]
        public async Task UsageReporterSendsQueuedEventsAndDropsARefusedOne()
        {
            using (var api = new ApiClient())
            {
                UserSession session = await api.LoginAsync("usagetester", "usage-pass", false, true, "1.0.0", None);
                int before = Json.Array(Json.Value(TestSupport.HubAccount("usagetester"), "usageEvents")).Count;
                using (var reporter = new UsageReporter(api, () => session, "1.0.0"))
                {
                    string usageSession = Guid.NewGuid().ToString();
                    // The start event has an empty second argument and the hub keeps only the end
                    // event, so the reporter drops the refused one and still sends the rest.
                    reporter.Report("game", "", "application", "电网大亨", "1.0.0", usageSession, "start", 0);
                    reporter.Report("game", "PowerGridTycoon", "application", "电网大亨", "1.0.0", usageSession, "end", 42);

                    // WaitFor polls until the on-disk queue is empty, meaning every event was
                    // either sent or dropped.
                    Assert.True(TestSupport.WaitFor(() => UsageEventQueue.Load(Paths.UsageEventsFile).Count == 0));
                    List<object> stored = Json.Array(Json.Value(TestSupport.HubAccount("usagetester"), "usageEvents"));
                    Assert.Equal(before + 1, stored.Count);
                    var only = Json.Object(stored[stored.Count - 1]);
                    // The stored event keeps the type, the duration of 42 and the usage session id
                    // given to Report.
                    Assert.Equal("end", Json.String(only, "event_type"));
                    Assert.Equal(42L, Json.Long(only, "duration_seconds"));
                    Assert.Equal(usageSession, Json.String(only, "usage_session_id"));
                }
            }
        }
    }
}
