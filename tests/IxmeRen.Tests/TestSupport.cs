using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using GridTycoonLegacy.Core;

// The hub tests share the stand-in's accounts, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeRen.Tests
{
    /// <summary>
    /// Where the suite's built programs are, a private data folder for Paths, and the hub
    /// stand-in's address (IXMEREN_API_ROOT, https://localhost:5443 when unset).
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string DataHome = NewFolder();

        static TestSupport()
        {
            // Mono reads LocalApplicationData from XDG_DATA_HOME, so Paths.DataRoot lands here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXMEREN_API_ROOT")))
                Environment.SetEnvironmentVariable("IXMEREN_API_ROOT", "https://localhost:5443");
        }

        /// <summary>Sets the environment above before a test's first use of the project's code.</summary>
        public static void Prepare() { }

        public static string HubRoot { get { return Environment.GetEnvironmentVariable("IXMEREN_API_ROOT").TrimEnd('/'); } }

        public static string BinFolder
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "IxmeRen.sln"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return Path.Combine(folder, "bin");
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ixmeren-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A stand-in for another program: a script that records that it was started.</summary>
        public static void WriteRecordingProgram(string path)
        {
            File.WriteAllText(path, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started.txt\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public static int RunMono(string program, string arguments, string dataHome, string registry = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            if (registry != null) start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(program + " did not exit"); }
                return process.ExitCode;
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>A call of the test's own to the stand-in, outside the project's clients.</summary>
        public static string HubPost(string path, string json)
        {
            using (var http = new HttpClient())
                return http.PostAsync(HubRoot + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Starts the stand-in again from its data file and signs in to one of its accounts.</summary>
        public static UserSession FreshSession(ApiClient api, string username, string password)
        {
            HubPost("/stand-in/reset", "{}");
            return api.LoginAsync(username, password, false, true, "1.0.0", CancellationToken.None).GetAwaiter().GetResult();
        }

        public static System.Collections.Generic.Dictionary<string, object> HubAccount(string username)
        {
            using (var http = new HttpClient())
                return Json.Object(Json.Deserialize(http.GetStringAsync(HubRoot + "/stand-in/accounts/" + username).Result));
        }
    }
}
