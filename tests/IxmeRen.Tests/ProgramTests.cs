/*
 * Integration tests that run the built launcher executables under Mono on Linux and check what
 * they do on disk and in the process list. Each test makes fresh folders through TestSupport,
 * starts a program with chosen arguments, data home and registry, and asserts its exit code. It
 * then polls with WaitFor for a later effect, such as a started.txt written by a recording
 * program. Running scans /proc command lines to find the processes the programs start, and the
 * tests kill them once found. The tests read /proc and call setpriv and chmod, and they use an X
 * authority file, so they need a Linux host with those available.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void BootstrapperStartsTheClientWhenNet48IsInstalled()
        {
            string app = TestSupport.NewFolder();
            // The bootstrapper runs from a copied folder so that the IxmeRen.Client.exe beside it
            // is the recording program, whose start the test detects through started.txt.
            File.Copy(Path.Combine(TestSupport.BinFolder, "IxmeRen.exe"), Path.Combine(app, "IxmeRen.exe"));
            TestSupport.WriteRecordingProgram(Path.Combine(app, "IxmeRen.Client.exe"));
            string registry = TestSupport.NewFolder();
            // Mono's file-based registry stores each key as nested folders with a values.xml; this
            // path is the NDP v4 Full key that holds the Release value.
            string key = Path.Combine(registry, "LocalMachine", "software", "microsoft", "net framework setup", "ndp", "v4", "full");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Release\" type=\"int\">528040</value></values>");

            // The bootstrapper must exit with 0, and the client it started is then detected by
            // polling for the marker file.
            Assert.Equal(0, TestSupport.RunMono(Path.Combine(app, "IxmeRen.exe"), string.Empty, TestSupport.NewFolder(), registry));
            Assert.True(TestSupport.WaitFor(() => File.Exists(Path.Combine(app, "started.txt"))));
        }

        [Fact]
        public void UpdaterCopiesOverTheInstallKeepsProtectedFoldersAndRestarts()
        {
            string root = TestSupport.NewFolder();
            string source = Path.Combine(root, "source"), target = Path.Combine(root, "target");
            Directory.CreateDirectory(Path.Combine(source, "lib"));
            Directory.CreateDirectory(Path.Combine(source, "Game"));
            TestSupport.WriteRecordingProgram(Path.Combine(source, "IxmeRen.exe"));
            File.WriteAllText(Path.Combine(source, "lib", "new.dll"), "new");
            // The update's own save.dat in Game must lose to the save.dat already installed there.
            File.WriteAllText(Path.Combine(source, "Game", "save.dat"), "from the update");
            foreach (string folder in new[] { "Game", "Downloads", "UserData" })
            {
                Directory.CreateDirectory(Path.Combine(target, folder));
                File.WriteAllText(Path.Combine(target, folder, "save.dat"), "mine");
            }
            // A file the update does not contain; it must survive, which shows that the copy
            // overlays the target and does not replace it.
            File.WriteAllText(Path.Combine(target, "old.txt"), "kept");
            string dataHome = Path.Combine(root, "data");
            // Only inside lies under the Updates folder of the data home handed to the updater;
            // the two runs below show which cleanup path gets deleted.
            string updates = Path.Combine(dataHome, "GARROLIA", "GridTycoonLegacyLauncher", "Updates");
            string inside = Path.Combine(updates, "1.2.0-x"), outside = Path.Combine(root, "Updates-elsewhere");
            Directory.CreateDirectory(inside);
            Directory.CreateDirectory(outside);
            string updater = Path.Combine(TestSupport.BinFolder, "IxmeRenUpdater.exe");
            // The --cleanup value is left open and appended per run, so the same arguments serve
            // both cases.
            string arguments = "--source \"" + source + "\" --target \"" + target + "\" --restart \"" + Path.Combine(target, "IxmeRen.exe") + "\" --cleanup ";

            Assert.Equal(0, TestSupport.RunMono(updater, arguments + "\"" + inside + "\"", dataHome));

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "lib", "new.dll")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "old.txt")));
            foreach (string folder in new[] { "Game", "Downloads", "UserData" })
                Assert.Equal("mine", File.ReadAllText(Path.Combine(target, folder, "save.dat")));
            Assert.False(Directory.Exists(inside));
            Assert.True(TestSupport.WaitFor(() => File.Exists(Path.Combine(target, "started.txt"))));

            // A second run whose cleanup path lies outside Updates still exits 0 but leaves that
            // folder in place.
            Assert.Equal(0, TestSupport.RunMono(updater, arguments + "\"" + outside + "\"", dataHome));
            Assert.True(Directory.Exists(outside));
        }

        /// <summary>
        /// An updater that may not write the install starts a copy of itself to retry elevated. It
        /// runs here as the unprivileged user 65534, with a source path that ends in a backslash as
        /// a Windows folder may; the copy, refused again, stays on its error dialog.
        /// </summary>
        [Fact]
        public void UpdaterHandsItsArgumentsUnchangedToTheCopyItStartsForElevation()
        {
            string root = TestSupport.NewFolder();
            // On Linux the backslash in source is part of the folder name, not a separator, so the
            // path really ends in a backslash.
            string source = Path.Combine(root, "source\\"), target = Path.Combine(root, "target"), home = Path.Combine(root, "home");
            string updater = Path.Combine(root, "IxmeRenUpdater.exe"), key = Path.Combine(root, "display-key");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(source, "IxmeRen.exe"), "new");
            File.Copy(Path.Combine(TestSupport.BinFolder, "IxmeRenUpdater.exe"), updater);
            // The display key is copied and opened to all users so the unprivileged updater and
            // its copy can reach the X display for their dialogs.
            File.Copy(Environment.GetEnvironmentVariable("XAUTHORITY"), key);
            // Mode 777 lets user 65534 write into its home folder and read the key.
            Process.Start("chmod", "777 \"" + home + "\" \"" + key + "\"").WaitForExit();
            // The extra backslash before the closing quote doubles source's own trailing one;
            // under the usual argument rules two backslashes before a quote give one, so the
            // updater receives exactly source.
            var start = new ProcessStartInfo("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + updater + "\" --source \"" + source +
                "\\\" --target \"" + target + "\" --restart \"" + Path.Combine(target, "IxmeRen.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XAUTHORITY"] = key;

            using (Process process = Process.Start(start))
            {
                // Waits at most a minute and kills a hung updater before the assert fails.
                bool exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited);
                Assert.Equal(0, process.ExitCode);
            }

            int copy = 0;
            Assert.True(TestSupport.WaitFor(() => (copy = Running(updater)) > 0));
            // /proc cmdline separates arguments with NUL bytes, which gives the exact arguments
            // the copy received.
            string[] arguments = File.ReadAllText("/proc/" + copy + "/cmdline").Split('\0');
            // The copy is killed before the asserts so a failing check does not leave its dialog
            // running.
            Process.GetProcessById(copy).Kill();
            Assert.Equal(source, arguments[Array.IndexOf(arguments, "--source") + 1]);
            Assert.Equal(target, arguments[Array.IndexOf(arguments, "--target") + 1]);
            // The copy carries an added --elevated pair whose value is true, beside the original
            // arguments.
            Assert.Equal("true", arguments[Array.IndexOf(arguments, "--elevated") + 1]);
            // The target must still lack the update's IxmeRen.exe after both attempts.
            Assert.False(File.Exists(Path.Combine(target, "IxmeRen.exe")));
        }

        /// <summary>
        /// The launcher's self-update as ApplyLauncherUpdateAsync runs it: the hub's manifest, its
        /// package downloaded and extracted, and the updater copied out of it and started with the
        /// launcher's arguments. The restarted IxmeRen.exe finds no .NET 4.8 in an empty registry
        /// and stays on its dialog, which shows that it ran.
        /// </summary>
        [Fact]
        public async Task LauncherUpdateFromTheHubInstallsItsPackageAndRestarts()
        {
            TestSupport.Prepare();
            LauncherManifest manifest;
            string archive, staging, updateRoot;
            using (var api = new ApiClient())
            {
                manifest = await api.GetLauncherManifestAsync(CancellationToken.None);
                // The hub must offer a version newer than 1.0.0 for an update to exist.
                Assert.True(VersionUtil.Compare("1.0.0", manifest.Version) < 0);
                // A new GUID suffix keeps runs from sharing an update folder; the zip sits beside
                // it and staging inside it.
                updateRoot = Path.Combine(Paths.UpdatesRoot, manifest.Version + "-" + Guid.NewGuid().ToString("N"));
                archive = updateRoot + ".zip";
                staging = Path.Combine(updateRoot, "staging");
                // The manifest's size and SHA-256 are passed along for the download to be checked
                // against.
                await PackageService.DownloadAsync(api.Http, manifest.PackageUrl, archive, manifest.Size, manifest.Sha256, null, CancellationToken.None);
            }
            PackageService.ExtractOverlay(archive, staging, null, null);
            // The executable may sit in a subfolder of the package, so its folder is found by
            // search and used as the update source.
            string source = Path.GetDirectoryName(Directory.GetFiles(staging, "IxmeRen.exe", SearchOption.AllDirectories).First());
            // The updater runs from a temp copy outside updateRoot, so the --cleanup that deletes
            // updateRoot does not delete the running program.
            string updater = Path.Combine(Path.GetTempPath(), "IxmeRenUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Path.Combine(source, "IxmeRenUpdater.exe"), updater, true);
            string target = TestSupport.NewFolder(), restart = Path.Combine(target, "IxmeRen.exe");
            int ended;
            // The id of a process that has already exited, passed as --wait-pid so the updater has
            // no live process to wait on.
            using (Process done = Process.Start("true")) { done.WaitForExit(); ended = done.Id; }

            Assert.Equal(0, TestSupport.RunMono(updater, "--wait-pid " + ended + " --source \"" + source + "\" --target \"" + target +
                "\" --restart \"" + restart + "\" --cleanup \"" + updateRoot + "\"", TestSupport.DataHome, TestSupport.NewFolder()));

            // Each installed file must match this test's own build byte for byte.
            foreach (string program in new[] { "IxmeRen.exe", "IxmeRenUpdater.exe", "IxmeRen.Client.exe", "GridTycoonLegacy.Core.dll" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.BinFolder, program)), File.ReadAllBytes(Path.Combine(target, program)));
            // The update folder, staging included, must be gone after --cleanup.
            Assert.False(Directory.Exists(updateRoot));
            int restarted = 0;
            // The restarted launcher stays up on its dialog, so it can be found in /proc and is
            // killed once found.
            Assert.True(TestSupport.WaitFor(() => (restarted = Running(restart)) > 0));
            Process.GetProcessById(restarted).Kill();
        }

        /// <summary>The id of a running process whose command line names the program, or 0.</summary>
        private static int Running(string program)
        {
            // Entries under /proc whose names are not numbers fail the TryParse and are skipped.
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                int id;
                // Contains matches any substring of the NUL-separated command line and the first
                // match wins; processes that exit or deny access during the scan are skipped.
                try { if (int.TryParse(Path.GetFileName(process), out id) && File.ReadAllText(Path.Combine(process, "cmdline")).Contains(program)) return id; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return 0;
        }
    }
}
