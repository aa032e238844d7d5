using System.IO;
using Xunit;

namespace IxmeRen.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void BootstrapperStartsTheClientWhenNet48IsInstalled()
        {
            string app = TestSupport.NewFolder();
            File.Copy(Path.Combine(TestSupport.BinFolder, "IxmeRen.exe"), Path.Combine(app, "IxmeRen.exe"));
            TestSupport.WriteRecordingProgram(Path.Combine(app, "IxmeRen.Client.exe"));
            string registry = TestSupport.NewFolder();
            string key = Path.Combine(registry, "LocalMachine", "software", "microsoft", "net framework setup", "ndp", "v4", "full");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Release\" type=\"int\">528040</value></values>");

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
            File.WriteAllText(Path.Combine(source, "Game", "save.dat"), "from the update");
            foreach (string folder in new[] { "Game", "Downloads", "UserData" })
            {
                Directory.CreateDirectory(Path.Combine(target, folder));
                File.WriteAllText(Path.Combine(target, folder, "save.dat"), "mine");
            }
            File.WriteAllText(Path.Combine(target, "old.txt"), "kept");
            string dataHome = Path.Combine(root, "data");
            string updates = Path.Combine(dataHome, "GARROLIA", "GridTycoonLegacyLauncher", "Updates");
            string inside = Path.Combine(updates, "1.2.0-x"), outside = Path.Combine(root, "Updates-elsewhere");
            Directory.CreateDirectory(inside);
            Directory.CreateDirectory(outside);
            string updater = Path.Combine(TestSupport.BinFolder, "IxmeRenUpdater.exe");
            string arguments = "--source \"" + source + "\" --target \"" + target + "\" --restart \"" + Path.Combine(target, "IxmeRen.exe") + "\" --cleanup ";

            Assert.Equal(0, TestSupport.RunMono(updater, arguments + "\"" + inside + "\"", dataHome));

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "lib", "new.dll")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "old.txt")));
            foreach (string folder in new[] { "Game", "Downloads", "UserData" })
                Assert.Equal("mine", File.ReadAllText(Path.Combine(target, folder, "save.dat")));
            Assert.False(Directory.Exists(inside));
            Assert.True(TestSupport.WaitFor(() => File.Exists(Path.Combine(target, "started.txt"))));

            Assert.Equal(0, TestSupport.RunMono(updater, arguments + "\"" + outside + "\"", dataHome));
            Assert.True(Directory.Exists(outside));
        }
    }
}
